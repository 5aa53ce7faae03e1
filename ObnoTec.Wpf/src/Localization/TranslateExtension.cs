/*
 * XAML markup extension that produces a one-way binding to a translated value, either for a fixed
 * key or, when the key is itself a binding, for whatever that binding yields. When no key is
 * given, it takes the key from the target element's name.
 */
#nullable enable
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;

namespace ObnoTec.Localization
{
	///<summary>
	/// Markup extension which provides translated text
	///</summary>
	public class TranslateExtension : MarkupExtension
	{

		object? _key;

		public TranslateExtension()
		{ }

		public TranslateExtension(object? key)
		{
			_key = key;
		}

		///<summary>
		/// The translation key for the desired localized value
		///</summary>
		[ConstructorArgument("key")]
		public object? Key
		{
			get { return _key; }
			set { _key = value; }
		}

		public override object? ProvideValue(IServiceProvider serviceProvider)
		{
			IProvideValueTarget? target = (IProvideValueTarget?)serviceProvider.GetService(typeof(IProvideValueTarget));
			object? key = _key;
			if (key == null)
			{
				FrameworkElement element = (target!.TargetObject as FrameworkElement)!;
				// With no key, the target must be a FrameworkElement, and its name without
				// trailing underscores is the key: x:Name="Save_" translates "Save".
				key = element.Name.TrimEnd('_');
			}
			BindingBase binding = CreateBinding(key);

			// Inside a style Setter the binding object itself must be the value, so it is returned
			// unevaluated; elsewhere it is applied to the target.
			if (target?.TargetObject is Setter) return binding;

			return binding.ProvideValue(serviceProvider);
		}

		public static BindingBase CreateBinding(object? key)
		{

			if (key is Binding)
			{
				// The second binding, to a key-less TranslationData, carries no text but changes
				// on every language switch, which makes the multi-binding convert the first value
				// again in the new language.
				MultiBinding binding = new MultiBinding();
				binding.Converter = new Converter();
				binding.Bindings.Add(key as Binding);
				binding.Bindings.Add(new Binding("Value")
				{
					Source = new TranslationData(null),
					Mode = BindingMode.OneWay
				});
				return binding;
			}
			else
			{
				Binding binding = new Binding("Value")
				{
					Source = new TranslationData(key!.ToString()),
					Mode = BindingMode.OneWay
				};
				return binding;
			}
		}

		class Converter : IMultiValueConverter
		{
			public object? Convert(object?[] values, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
			{
				// Until the inner binding resolves, the slot holds UnsetValue, and the target gets
				// null.
				if (values.Length == 0 || values[0] == DependencyProperty.UnsetValue) return null;

				return Translate.String(values[0]!);
			}

			public object[] ConvertBack(object? value, Type[] targetTypes, object? parameter, System.Globalization.CultureInfo culture)
			{
				throw new NotSupportedException();
			}
		}
	}
}
