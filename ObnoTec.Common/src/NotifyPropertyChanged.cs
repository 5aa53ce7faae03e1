/*
 * Base class and helpers for INotifyPropertyChanged. SetField stores a value and raises
 * PropertyChanged only when the value differs. NotifyChange checks that the name exists on the
 * runtime type and raises the event through Execute.OnUIThread. The lambda overloads derive names
 * from expression trees through GetPropertyName. ForwardPropertyChange and HandlePropertyChanged
 * subscribe to another object's event and return a Disposer that unsubscribes, so the caller owns
 * that subscription and must dispose it to detach the handler.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Reflection;
using System.Linq.Expressions;

namespace ObnoTec {

    public class NotifyPropertyChanged : INotifyPropertyChanged {
        
        public event PropertyChangedEventHandler PropertyChanged;

        protected void NotifyChange(string name)
        {
            // The check runs even with no subscribers, so a misspelled name throws at once.
            // GetProperty also throws AmbiguousMatchException when the type has more than one
            // property with that name.
            if (GetType().GetProperty(name) == null)
                throw new Exception("Notifying change for nonexisting property: " + name + " on type " + GetType().Name);
            
            // The delegate is copied into a local so a handler removed on another thread after the
            // null check cannot cause a null call. Handlers run wherever Execute's dispatcher
            // sends them, possibly after this method returns.
            var callback = PropertyChanged;
            if (callback != null) {
                var args = new PropertyChangedEventArgs(name);
                Execute.OnUIThread(() => callback(this, args));
            }
        }

        protected void NotifyChange<TProperty>(Expression<Func<TProperty>> property)
        {
            // Skips parsing the expression when nobody listens, which also skips the existence
            // check that the string overload makes.
            if (PropertyChanged != null)
                NotifyChange(NotifyPropertyChangedExtensions.GetPropertyName(property));
        }

        protected bool SetField<T>(ref T field, T value, string propertyName)
        {
            // EqualityComparer<T>.Default decides; for reference types without an Equals override
            // this is identity, so assigning an equal but distinct object still notifies.
            if (EqualityComparer<T>.Default.Equals(field, value))
                return false;

            field = value;
            NotifyChange(propertyName);
            return true;
        }

        protected bool SetField<T>(ref T field, T value, Expression<Func<T>> property)
        {
            return SetField(ref field, value, NotifyPropertyChangedExtensions.GetPropertyName(property));
        }

        protected IDisposable ForwardPropertyChange<T>(T from, Expression<Func<T, object>> fromProperty, Expression<Func<object>> toProperty)
            where T : INotifyPropertyChanged
        {
            // For example, when from raises a change for the member named in fromProperty, this
            // object raises one for toProperty; changes to from's other properties are ignored.
            var fromName = NotifyPropertyChangedExtensions.GetPropertyName(fromProperty);
            var toName = NotifyPropertyChangedExtensions.GetPropertyName(toProperty);
            PropertyChangedEventHandler eventHandler = (sender, args) => {
                if (args.PropertyName == fromName)
                    NotifyChange(toName);
            };
            from.PropertyChanged += eventHandler;
            // The Disposer captures the same handler instance, because -= removes a handler only
            // when given that same delegate.
            return new Disposer(() => from.PropertyChanged -= eventHandler);
        }
    }

    public class PropertyChangedEventArgs<T> {

        public string PropertyName { get; private set; }

        public PropertyChangedEventArgs(string propertyName)
        {
            PropertyName = propertyName;
        }

        /// <summary>
        /// Compares names only, so a lambda like x =&gt; x.A.B matches any change reported as B.
        /// </summary>
        public bool Is(Expression<Func<T, object>> property)
        {
            return PropertyName == NotifyPropertyChangedExtensions.GetPropertyName(property);
        }
    }

    public static class NotifyPropertyChangedExtensions {

        public static bool Is<T>(this PropertyChangedEventArgs args, Expression<Func<T, object>> property)
        {
            return args.PropertyName == GetPropertyName(property);
        }

        public static PropertyChangedEventArgs<T> AsTyped<T>(this PropertyChangedEventArgs args)
        {
            return new PropertyChangedEventArgs<T>(args.PropertyName);
        }

        /// <summary>
        /// Accepts () =&gt; Prop and x =&gt; x.Prop. When the body is a UnaryExpression, as when a
        /// value-type member is converted to object, the conversion node is unwrapped first. A body
        /// that is not a member access, such as a method call, fails with InvalidCastException, and
        /// fields are accepted as well as properties.
        /// </summary>
        public static string GetPropertyName(LambdaExpression lambda)
        {
            MemberExpression memberExpression;
            if (lambda.Body is UnaryExpression) {
                var unaryExpression = (UnaryExpression)lambda.Body;
                memberExpression = (MemberExpression)unaryExpression.Operand;
            } else {
                memberExpression = (MemberExpression)lambda.Body;
            }
            return memberExpression.Member.Name;
        }

        public static IDisposable HandlePropertyChanged<T>(this T obj, Expression<Func<T, object>> property, Action handler)
            where T : INotifyPropertyChanged
        {
            if (handler == null)
                throw new ArgumentNullException("handler");

            var propertyName = GetPropertyName(property);
            PropertyChangedEventHandler eventHandler = (sender, args) => {
                if (args.PropertyName == propertyName)
                    handler();
            };
            obj.PropertyChanged += eventHandler;
            return new Disposer(() => obj.PropertyChanged -= eventHandler);
        }
    }
}
