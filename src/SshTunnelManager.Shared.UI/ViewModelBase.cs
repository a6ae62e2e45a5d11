/*
 * Adds form validation to view models. Subclasses register observable rules per property, and each
 * rule's latest result is kept. Errors reach bound controls through INotifyDataErrorInfo only once
 * a property has been changed or a save has been attempted. Changes made inside
 * LoadWithoutMarkingTouched do not count as touching a property. IsFormValid pushes the combined
 * validity of all rules, visible or not, after each rule update.
 */
using System.Collections;
using System.ComponentModel;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using ReactiveUI;

namespace SshTunnelManager.Shared.UI;

public abstract class ViewModelBase : ReactiveObject, INotifyDataErrorInfo, IDisposable
{
	private sealed class Rule
	{
		public required string ErrorMessage { get; init; }
		public bool IsValid { get; set; } = true;
	}

	private readonly Dictionary<string, List<Rule>> _rulesByProperty = [];
	private readonly HashSet<string> _touchedProperties = [];
	private readonly List<IDisposable> _validationSubscriptions = [];
	/// <summary>
	/// Starts true, so the form counts as valid until some rule's observable emits false.
	/// </summary>
	private readonly BehaviorSubject<bool> _isFormValid = new(true);
	private bool _saveAttempted;
	private bool _suppressTouchTracking;

	protected ViewModelBase()
	{
		PropertyChanged += OnAnyPropertyChanged;
	}

	public event EventHandler<DataErrorsChangedEventArgs>? ErrorsChanged;

	public bool HasErrors => _rulesByProperty.Keys.Any(HasVisibleErrors);

	public IObservable<bool> IsFormValid => _isFormValid;

	public virtual void Dispose()
	{
		PropertyChanged -= OnAnyPropertyChanged;
		foreach (var sub in _validationSubscriptions)
			sub.Dispose();
		_isFormValid.Dispose();
	}

	public IEnumerable GetErrors(string? propertyName)
	{
		if (propertyName is null || !HasVisibleErrors(propertyName))
			return Array.Empty<string>();

		return _rulesByProperty[propertyName]
			.Where(r => !r.IsValid)
			.Select(r => r.ErrorMessage)
			.ToList();
	}

	protected void ValidationRule(string propertyName, IObservable<bool> isValid, string errorMessage)
	{
		if (!_rulesByProperty.TryGetValue(propertyName, out var rules))
		{
			rules = [];
			_rulesByProperty[propertyName] = rules;
		}

		var rule = new Rule { ErrorMessage = errorMessage };
		rules.Add(rule);

		// DistinctUntilChanged keeps repeated identical results from raising ErrorsChanged again.
		// Each real change recomputes validity across all properties.
		var sub = isValid
			.DistinctUntilChanged()
			.Subscribe(valid =>
			{
				rule.IsValid = valid;
				ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName));
				_isFormValid.OnNext(IsCurrentlyValid);
			});
		_validationSubscriptions.Add(sub);
	}

	/// <summary>
	/// Makes errors visible for every property that has rules, even untouched ones, and raises
	/// ErrorsChanged for each so bound controls call GetErrors again.
	/// </summary>
	protected void MarkSaveAttempted()
	{
		_saveAttempted = true;
		foreach (var propertyName in _rulesByProperty.Keys)
		{
			ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName));
		}
	}

	protected void LoadWithoutMarkingTouched(Action load)
	{
		_suppressTouchTracking = true;
		try
		{
			load();
		}
		finally
		{
			_suppressTouchTracking = false;
		}
	}

	protected bool IsCurrentlyValid =>
		_rulesByProperty.Values.All(rules => rules.All(r => r.IsValid));

	private bool HasVisibleErrors(string propertyName)
	{
		// A failing rule stays hidden until its property is touched or a save is attempted, so a
		// fresh form shows no errors.
		if (!_saveAttempted && !_touchedProperties.Contains(propertyName))
			return false;

		return _rulesByProperty.TryGetValue(propertyName, out var rules)
			&& rules.Any(r => !r.IsValid);
	}

	private void OnAnyPropertyChanged(object? sender, PropertyChangedEventArgs e)
	{
		if (_suppressTouchTracking)
			return;

		var propertyName = e.PropertyName;
		// Only the first change of a property with rules raises ErrorsChanged here, because
		// HashSet.Add returns false once the property is already touched. Later updates come
		// through the rule subscriptions.
		if (propertyName is not null
			&& _rulesByProperty.ContainsKey(propertyName)
			&& _touchedProperties.Add(propertyName))
		{
			ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName));
		}
	}
}
