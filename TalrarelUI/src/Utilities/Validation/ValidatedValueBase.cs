namespace Talrarel.UI.Utilities.Validation
{
    using System;
    using System.Collections.Generic;
    using Talrarel.Framework.UI;

    /// <summary>
    /// A value that an edit box shows as text. Text typed in is checked by the derived class
    /// (ValidateText) and, when valid, becomes the value; a value set in code is shown through
    /// FormatValue. Besides its own check, a value can carry an error that involves other values
    /// (SetGlobalErrorMessage), e.g. a minimum above its maximum.
    /// </summary>
    /// <typeparam name="T">The type of the value.</typeparam>
    public abstract class ValidatedValueBase<T> : ModelBase, IValidatedValue
    {
        private T _value;
        private string _text;
        private string _standaloneErrorMessage;
        private string _globalErrorMessage;

        /// <summary>
        /// Whether _standaloneErrorMessage belongs to the current text. A value set in code (and
        /// the initial value) is checked when its validity is first asked for, since the derived
        /// class's settings are not yet there while this constructor runs.
        /// </summary>
        private bool _isChecked;

        protected ValidatedValueBase(T initialValue, EventHandler<ValidatedValueChangedEventArgs> valueChangedEventHandler)
        {
            _value = initialValue;
            if (valueChangedEventHandler != null)
            {
                ValueChanged += valueChangedEventHandler;
            }
        }

        /// <summary>
        /// Raised after every change of the value or of its text, valid or not.
        /// </summary>
        public event EventHandler<ValidatedValueChangedEventArgs> ValueChanged;

        /// <summary>
        /// The value: the last valid one typed in, or the one set in code.
        /// </summary>
        public T Value
        {
            get { return _value; }
            set
            {
                var text = FormatValue(value);
                if (EqualityComparer<T>.Default.Equals(_value, value) && text == _text)
                {
                    return;
                }

                _value = value;
                _text = text;
                _isChecked = false;
                OnChanged();
            }
        }

        /// <summary>
        /// The value as shown; setting it checks the text and takes it as the value when valid.
        /// </summary>
        public string Text
        {
            get { return _text ?? (_text = FormatValue(_value)); }
            set
            {
                if (value == _text)
                {
                    return;
                }

                T parsedValue;
                string errorMessage;
                ValidateText(value, out parsedValue, out errorMessage);

                _text = value;
                _standaloneErrorMessage = errorMessage;
                _isChecked = true;
                if (errorMessage == null)
                {
                    _value = parsedValue;
                }
                OnChanged();
            }
        }

        /// <summary>
        /// Whether the value passes its own check, whatever the error set from outside.
        /// </summary>
        public bool IsValidStandalone
        {
            get { return StandaloneErrorMessage == null; }
        }

        /// <summary>
        /// Whether the value passes its own check and carries no error set from outside.
        /// </summary>
        public bool IsValid
        {
            get { return IsValidStandalone && _globalErrorMessage == null; }
        }

        public string ErrorMessage
        {
            get { return StandaloneErrorMessage ?? _globalErrorMessage; }
        }

        private string StandaloneErrorMessage
        {
            get
            {
                if (!_isChecked)
                {
                    T parsedValue;
                    ValidateText(Text, out parsedValue, out _standaloneErrorMessage);
                    _isChecked = true;
                }
                return _standaloneErrorMessage;
            }
        }

        /// <summary>
        /// Sets the error that involves other values; null clears it.
        /// </summary>
        public void SetGlobalErrorMessage(string errorMessage)
        {
            if (_globalErrorMessage == errorMessage)
            {
                return;
            }

            _globalErrorMessage = errorMessage;
            NotifyPropertyChanged("ErrorMessage");
            NotifyPropertyChanged("IsValid");
        }

        /// <summary>
        /// The value, or the type's default (0) for a value that is not valid when
        /// <paramref name="assignDefaultsForInvalidValues"/> is set.
        /// </summary>
        public T GetValueOrDefault(bool assignDefaultsForInvalidValues)
        {
            return assignDefaultsForInvalidValues && !IsValid ? default(T) : _value;
        }

        /// <summary>
        /// The text that shows the value.
        /// </summary>
        protected abstract string FormatValue(T value);

        /// <summary>
        /// Checks text typed in: the value it stands for, and null or the reason it is not valid.
        /// </summary>
        protected abstract void ValidateText(string text, out T value, out string errorMessage);

        private void OnChanged()
        {
            NotifyPropertyChanged("Value");
            NotifyPropertyChanged("Text");
            NotifyPropertyChanged("ErrorMessage");
            NotifyPropertyChanged("IsValid");
            NotifyPropertyChanged("IsValidStandalone");

            var handler = ValueChanged;
            if (handler != null)
            {
                handler(this, new ValidatedValueChangedEventArgs());
            }
        }
    }
}
