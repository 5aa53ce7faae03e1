/*
 * Two reflection-driven helpers for view models. NotifiableExpandoObject is a dynamic object whose
 * members live in a dictionary; it raises PropertyChanged when a member is added or changed.
 * ReflectiveCommand wraps a model method, and optionally a boolean property, as an ICommand whose
 * availability follows that property's change notifications and whose exceptions go to one shared
 * handler event.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Dynamic;
using System.IO;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Input;
using System.Reflection;

namespace ObnoTec.Framework
{
    public class NotifiableExpandoObject : DynamicObject, INotifyPropertyChanged
    {
        /// <summary>
        /// The dictionary is used as passed in, not copied, so members set here also appear in the
        /// caller's dictionary.
        /// </summary>
        private IDictionary<string, Object> dictionary;

        public event PropertyChangedEventHandler PropertyChanged = (a, b) => { };

        public NotifiableExpandoObject()
            : this(new Dictionary<string, Object>())
        {
        }

        public NotifiableExpandoObject(IDictionary<string, Object> source)
        {
            this.dictionary = source;
        }

        public override bool TryGetMember(GetMemberBinder binder, out Object result)
        {
            // An unknown name returns false, which makes a dynamic read of that member fail.
            return this.dictionary.TryGetValue(binder.Name, out result);
        }

        public override bool TrySetMember(SetMemberBinder binder, Object value)
        {
            object result;

            // Setting a value equal by object.Equals is skipped without notice. Any new name is
            // accepted and announced.
            if (!dictionary.TryGetValue(binder.Name, out result) || !object.Equals(result, value))
            {
                dictionary[binder.Name] = value;
                PropertyChanged(this, new PropertyChangedEventArgs(binder.Name));
            }

            return true;
        }
    }

    public class ReflectiveCommand : ICommand
    {
        readonly PropertyInfo _canExecute;
        readonly MethodInfo _execute;
        readonly object _model;
        readonly bool _hasParameter;

        public event EventHandler? CanExecuteChanged;
        public static event Handler<Exception>? HandleException;

        public ReflectiveCommand(object model, MethodInfo execute, PropertyInfo canExecute)
        {
            _model = model;
            _execute = execute;
            _canExecute = canExecute;
            // A method with exactly one parameter receives the command parameter; any other method
            // is invoked with no arguments.
            _hasParameter = execute.GetParameters().Length == 1;

            var notifyingModel = _model as INotifyPropertyChanged;
            if (notifyingModel != null && _canExecute != null)
            {
                // Only a model that raises PropertyChanged and has a guard property can signal
                // changes; otherwise CanExecuteChanged is never raised.
                notifyingModel.PropertyChanged += (s, e) =>
                {
                    if (e.PropertyName == _canExecute.Name)
                        if (CanExecuteChanged != null)
                            CanExecuteChanged(this, EventArgs.Empty);
                };
            }
        }

        public bool CanExecute(object parameter)
        {
            // With no guard property the command can always execute; otherwise the property's
            // value must be a bool.
            return _canExecute == null || (bool)_canExecute.GetValue(_model, null!)!;
        }

        public void Execute(object parameter)
        {
            try
            {
                if (_hasParameter)
                    _execute.Invoke(_model, new object[] { parameter });
                else
                    _execute.Invoke(_model, null!);
            }
            catch (TargetInvocationException e)
            {
                if (HandleException != null)
                {
                    Exception ex = e;
                    // Unwraps nested reflection wrappers down to the method's own exception. With
                    // no HandleException subscriber the exception is swallowed; exceptions of
                    // other types propagate unchanged.
                    while (ex is TargetInvocationException)
                        ex = ex.InnerException;
                    HandleException(this, Args.Create(ex!));
                }
            }
        }
    }
}
