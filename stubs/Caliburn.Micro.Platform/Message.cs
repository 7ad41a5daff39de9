// Stand-in for Caliburn.Micro's WPF platform: Message.Attach, actions with arguments from XAML.
using System;
using System.Linq;
using Expression = System.Linq.Expressions.Expression;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace Caliburn.Micro
{
    /// <summary>
    /// cal:Message.Attach="[Event EventName] = [Action MethodName(arg, arg)]; ...". An argument is
    /// $source (the element), $eventArgs, $dataContext (the element's DataContext) or the x:Name of
    /// an element. The method runs on the nearest DataContext up the tree (visual parents, else
    /// logical) that has a public method of that name and argument count.
    /// </summary>
    public static class Message
    {
        public static readonly DependencyProperty AttachProperty = DependencyProperty.RegisterAttached(
            "Attach", typeof(string), typeof(Message), new PropertyMetadata(null, OnAttachChanged));

        private static readonly Regex MessagePattern = new Regex(
            @"^\s*\[\s*Event\s+(\w+)\s*\]\s*=\s*\[\s*Action\s+(\w+)\s*(?:\(([^)]*)\))?\s*\]\s*$");

        public static string GetAttach(DependencyObject d)
        {
            return (string)d.GetValue(AttachProperty);
        }

        public static void SetAttach(DependencyObject d, string value)
        {
            d.SetValue(AttachProperty, value);
        }

        private static void OnAttachChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            foreach (var text in ((string)e.NewValue ?? "").Split(';').Where(t => t.Trim().Length > 0))
            {
                var match = MessagePattern.Match(text);
                if (!match.Success)
                {
                    throw new FormatException("Message.Attach expects [Event EventName] = [Action MethodName(args)]: " + text);
                }
                var eventInfo = d.GetType().GetEvent(match.Groups[1].Value);
                var arguments = match.Groups[3].Value.Split(',').Select(a => a.Trim()).Where(a => a.Length > 0).ToArray();
                var action = new ActionMessage(d, match.Groups[2].Value, arguments);

                // A handler of the event's own delegate type that passes its last argument on.
                var parameters = eventInfo.EventHandlerType.GetMethod("Invoke").GetParameters()
                    .Select(p => Expression.Parameter(p.ParameterType)).ToArray();
                var call = Expression.Call(Expression.Constant(action), typeof(ActionMessage).GetMethod(nameof(ActionMessage.Invoke)),
                    Expression.Convert(parameters.Last(), typeof(object)));
                eventInfo.AddEventHandler(d, Expression.Lambda(eventInfo.EventHandlerType, call, parameters).Compile());
            }
        }

        private class ActionMessage
        {
            private readonly DependencyObject _source;
            private readonly string _methodName;
            private readonly string[] _arguments;

            public ActionMessage(DependencyObject source, string methodName, string[] arguments)
            {
                _source = source;
                _methodName = methodName;
                _arguments = arguments;
            }

            public async void Invoke(object eventArgs)
            {
                for (var current = _source; current != null; current = Parent(current))
                {
                    var target = DataContextOf(current);
                    var method = target?.GetType().GetMethods().FirstOrDefault(m =>
                        m.Name == _methodName && !m.IsStatic && m.GetParameters().Length == _arguments.Length);
                    if (method == null)
                    {
                        continue;
                    }
                    var values = _arguments.Select(a => Resolve(a, eventArgs)).ToArray();
                    if (method.Invoke(target, values) is Task task)
                    {
                        await task;
                    }
                    return;
                }
            }

            private object Resolve(string argument, object eventArgs)
            {
                switch (argument.ToLowerInvariant())
                {
                    case "$source":
                        return _source;
                    case "$eventargs":
                        return eventArgs;
                    case "$datacontext":
                        return DataContextOf(_source);
                }
                for (var current = _source; current != null; current = Parent(current))
                {
                    var found = (current as FrameworkElement)?.FindName(argument);
                    if (found != null)
                    {
                        return found;
                    }
                }
                return null;
            }

            private static object DataContextOf(DependencyObject d)
            {
                return (d as FrameworkElement)?.DataContext ?? (d as FrameworkContentElement)?.DataContext;
            }

            private static DependencyObject Parent(DependencyObject d)
            {
                var parent = d is Visual || d is Visual3D ? VisualTreeHelper.GetParent(d) : null;
                return parent ?? LogicalTreeHelper.GetParent(d);
            }
        }
    }
}
