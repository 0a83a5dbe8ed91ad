/*
 * Resolves a property path against an arbitrary object at run time by binding a dependency
 * property to it and reading the result.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;

namespace Renvaren.Controls
{
    public class BindingEvaluator : FrameworkElement
    {
        public static readonly DependencyProperty EvalProperty = DependencyProperty.Register("Eval", typeof(object), typeof(BindingEvaluator), new PropertyMetadata(null));

        public object Evaluate(object source, string bindingPath)
        {
            // Resets the previous result before rebinding.
            SetValue(EvalProperty, DependencyProperty.UnsetValue);
            var binding = new Binding() { Path = new PropertyPath(bindingPath) };
            binding.Source = source;
            this.SetBinding(EvalProperty, binding);
            return GetValue(EvalProperty);
        }
    }
}
