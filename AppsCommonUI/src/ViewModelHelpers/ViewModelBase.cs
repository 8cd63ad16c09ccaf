/*
 * Raises property-change notifications for bindable objects. Subscribers attach through a
 * lock-free add and remove on a private delegate field. Derived classes raise the event with
 * either a name or a lambda such as vm => vm.Name, which GetPropertyName reduces to a name. The
 * define keeps the SuppressMessage attribute in compiled output.
 */
#define CODE_ANALYSIS

namespace AppsCommon.UI.ViewModelHelpers
{
	using System;
	using System.ComponentModel;
	using System.Diagnostics.CodeAnalysis;
	using System.Linq.Expressions;
	using System.Reflection;
	using System.Threading;

	/// <summary>
	/// ViewModelBase addresses a number of common shortcomings in .net
	/// binding
	/// </summary>
	public abstract class ViewModelBase<T> : INotifyPropertyChanged
	{
		/// <summary>
		/// Holds the combined handler list; it is only ever replaced whole through CompareExchange.
		/// </summary>
		private PropertyChangedEventHandler propertyChanged;

		/// <summary>
		/// Occurs as part of the <see cref="INotifyPropertyChanged"/> infrastructure
		/// </summary>
		public event PropertyChangedEventHandler PropertyChanged
		{
			add
			{
				PropertyChangedEventHandler original;
				PropertyChangedEventHandler current = propertyChanged;

				// Builds a new delegate from the snapshot and stores it only if the field still
				// equals that snapshot. Otherwise CompareExchange returns the newer value and the
				// loop retries, so a concurrent subscription is not lost.
				do
				{
					original = current;
					PropertyChangedEventHandler combined = (PropertyChangedEventHandler) Delegate.Combine(original, value);
					current = Interlocked.CompareExchange<PropertyChangedEventHandler>(ref propertyChanged, combined, original);
				}
				while (current != original);
			}

			remove
			{
				PropertyChangedEventHandler original;
				PropertyChangedEventHandler current = propertyChanged;

				// Uses the same retry pattern; Delegate.Remove yields null after the last handler
				// is removed.
				do
				{
					original = current;
					PropertyChangedEventHandler combined = (PropertyChangedEventHandler) Delegate.Remove(original, value);
					current = Interlocked.CompareExchange<PropertyChangedEventHandler>(ref propertyChanged, combined, original);
				}
				while (current != original);
			}
		}

		/// <summary>
		/// Delegate for parameterless update callbacks
		/// </summary>
		public delegate void UpdateDelegate();

		/// <summary>
		/// Converts an expression tree into a property name
		/// </summary>
		/// <param name="exp">a lambda of the form: vm => vm.PropertyName </param>
		/// <returns>String that represents the property name </returns>
		public string PropName(Expression<Func<T, object>> exp)
		{
			return GetPropertyName(exp);
		}

		#region Helper Methods

		/// <summary>
		/// Notifies observers of updates to the property specified by the expression
		/// tree as a parameter
		/// </summary>
		/// <param name="exp">a lambda of the form: vm => vm.PropertyName </param>
		protected void NotifyPropertyChanged(Expression<Func<T, object>> exp)
		{
			NotifyPropertyChanged(GetPropertyName(exp));
		}

		/// <summary>
		/// Extracts the name of the property specified by the expression tree as a parameter
		/// </summary>
		/// <param name="exp">an expression tree that specifies the property</param>
		/// <returns>an extracted property name, as a string</returns>
		[SuppressMessage("Microsoft.Usage", "CA2201:DoNotRaiseReservedExceptionTypes", Justification = "No better option here")]
		protected string GetPropertyName(Expression<Func<T, object>> exp)
		{
			// A value-type property such as vm => vm.Count (an int) is boxed to object, so its
			// body is a Convert wrapping the member access.
			UnaryExpression unaryExpression = exp.Body as UnaryExpression;
			MemberExpression memberExpression = null;

			if (unaryExpression == null)
			{
				memberExpression = exp.Body as MemberExpression;
			}
			else
			{
				memberExpression = unaryExpression.Operand as MemberExpression;
			}

			// A body that is not a member access, such as vm => vm.ToString(), ends here.
			if (memberExpression == null)
			{
				throw new NullReferenceException();
			}

			// A field access is also a MemberExpression, but its Member is a FieldInfo, so the
			// cast gives null and the method throws below.
			PropertyInfo propertyInfo = memberExpression.Member as PropertyInfo;

			if (memberExpression != null && propertyInfo != null)
			{
				return propertyInfo.Name;
			}

			throw new NullReferenceException();
		}

		/// <summary>
		/// Notifies observers of changes to the property specified by name
		/// </summary>
		/// <param name="propertyName">the name of the property as a string</param>
		protected void NotifyPropertyChanged(string propertyName)
		{
			// With no subscribers the field is null, so nothing is raised. The field is read once, since
			// another thread may remove the last subscriber between the check and the call.
			PropertyChangedEventHandler handler = propertyChanged;
			if (handler != null)
			{
				handler.Invoke(this, new PropertyChangedEventArgs(propertyName));
			}
		}

		#endregion
	}
}
