using System.Text.Json.Serialization;
using SshTunnelManager.Modules.PasswordManagers.Contracts;
using SshTunnelManager.Modules.SshHosts.Contracts;

namespace SshTunnelManager.Modules.SshHosts.Domain.Entities;

/// <summary>
/// Реквизиты подключения к SSH-хосту, единый для любого SshHost.
/// Это шаблон: одна и та же конфигурация всплывает и как сервер туннеля, и как jump-хост, и просто как существующий SSH-хост. 
/// </summary>
public sealed class SshHost
{
    /// <summary>
    /// Other hosts refer to this value through ProxyJumpId, and the repository finds, replaces and
    /// deletes entries by it.
    /// </summary>
    public required SshHostId Id { get; set; }
    public required string Name { get; set; }
    /// <summary>Машина или IP-адрес, где обитает sshd.</summary>
    public required string Host { get; set; }
    public required int Port { get; set; }
    public required string User { get; set; }
    /// <summary>
    /// Determines which optional credential applies: PrivateKeyPath with PrivateKey,
    /// LinkedSecretRef with Password or PrivateKey.
    /// </summary>
    public required SshHostAuthMethod AuthMethod { get; set; }
    /// <summary>Путь к файлу закрытого ключа. Только для <see cref="SshHostAuthMethod.PrivateKey"/>.</summary>
    public string? PrivateKeyPath { get; set; }
    /// <summary>Ссылка на секрет, сохранённый во внешней системе, для <see cref="SshHostAuthMethod.Password"/>/PrivateKey</summary>
    public ExternalSecretRef? LinkedSecretRef { get; set; }
    
    /// <summary>Optional jump-host stage. Id of another <see cref="SshHost"/>.</summary>
    public SshHostId? ProxyJumpId { get; set; }
    
    /// <summary>Computed only; not persisted.</summary>
    [JsonIgnore]
    public string Endpoint => $"{User}@{Host}:{Port}";
}
