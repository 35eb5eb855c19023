/*
 * A base for view models that report property changes and INotifyDataErrorInfo errors, keyed by
 * property name. Each change clears that property's errors and then calls the subclass's
 * ValidateProperty, which reports problems through AddValidationError.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace VersionConverter.Common
{
    /// <summary>
    /// A view model over a model that reports property changes and keeps validation errors per
    /// property: a changed property is validated again at once.
    /// </summary>
    public abstract class BaseViewModelWithValidation<T> : INotifyPropertyChanged, INotifyDataErrorInfo
    {
        /// <summary>
        /// A key exists only while its list holds at least one message, so HasErrors is exact.
        /// </summary>
        private readonly Dictionary<string, List<string>> _errors = new Dictionary<string, List<string>>();

        protected BaseViewModelWithValidation(T model)
        {
            Model = model;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;

        protected T Model { get; }

        public bool HasErrors => _errors.Count > 0;

        public IEnumerable GetErrors(string propertyName)
        {
            // A null or empty name returns the errors of all properties. In every case copies are
            // returned, never the stored lists.
            return string.IsNullOrEmpty(propertyName)
                ? _errors.Values.SelectMany(x => x).ToList()
                : _errors.TryGetValue(propertyName, out var errors) ? errors.ToList() : new List<string>();
        }

        public abstract void ValidateAll();

        protected abstract void ValidateProperty(string propertyName);

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            // Old errors are removed before validating again. ErrorsChanged is raised for the
            // removal only if there were errors.
            if (_errors.Remove(propertyName))
                ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName));
            ValidateProperty(propertyName);
        }

        protected void AddValidationError(string propertyName, string message)
        {
            if (!_errors.TryGetValue(propertyName, out var errors))
                _errors[propertyName] = errors = new List<string>();
            // Adding the same message twice changes nothing and raises no event.
            if (errors.Contains(message)) return;
            errors.Add(message);
            ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName));
        }
    }
}
