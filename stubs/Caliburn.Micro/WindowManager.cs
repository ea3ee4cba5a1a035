// Stand-in for Caliburn.Micro 1.x: see PropertyChangedBase.cs.
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace Caliburn.Micro
{
    public interface IWindowManager
    {
        void ShowWindow(object rootModel);

        bool? ShowDialog(object rootModel);
    }

    /// <summary>
    /// Shows a model's view in a window: activates the model, asks it whether it can close, and deactivates it once closed.
    /// </summary>
    public class WindowManager : IWindowManager
    {
        public void ShowWindow(object rootModel)
        {
            CreateWindow(rootModel).Show();
        }

        public bool? ShowDialog(object rootModel)
        {
            return CreateWindow(rootModel).ShowDialog();
        }

        static Window CreateWindow(object rootModel)
        {
            var view = View.Create(rootModel);
            var window = view as Window ?? new Window { Content = view, SizeToContent = SizeToContent.WidthAndHeight };
            window.DataContext = rootModel;
            var screen = rootModel as Screen;
            if (screen == null)
            {
                return window;
            }

            screen.AttachView(window);
            screen.CloseView = window.Close;
            if (window.ReadLocalValue(Window.TitleProperty) == DependencyProperty.UnsetValue)
            {
                window.SetBinding(Window.TitleProperty, new Binding("DisplayName"));
            }

            window.Closing += (sender, e) =>
            {
                var canClose = false;
                // A CanClose that answers only later leaves the close cancelled here, and nothing
                // closes the window afterwards. Caliburn.Micro's window conductor cancels first
                // and then closes the window when a late true arrives.
                screen.CanClose(result => canClose = result);
                e.Cancel = !canClose;
            };
            window.Closed += (sender, e) => screen.Deactivate(true);
            screen.Activate();
            return window;
        }
    }

    /// <summary>
    /// Finds and binds a model's view: namespace ViewModels to Views and name ViewModel to View, in the model's assembly.
    /// </summary>
    public static class View
    {
        public static readonly DependencyProperty ModelProperty =
            DependencyProperty.RegisterAttached("Model", typeof(object), typeof(View), new PropertyMetadata(null, OnModelChanged));

        public static object GetModel(DependencyObject target)
        {
            return target.GetValue(ModelProperty);
        }

        public static void SetModel(DependencyObject target, object value)
        {
            target.SetValue(ModelProperty, value);
        }

        static void OnModelChanged(DependencyObject target, DependencyPropertyChangedEventArgs e)
        {
            var host = target as ContentControl;
            if (host == null)
            {
                return;
            }

            var screen = e.NewValue as Screen;
            var cached = screen == null ? null : screen.GetView() as FrameworkElement;
            if (cached != null && !(cached is Window) && (cached.Parent == null || cached.Parent == host))
            {
                host.Content = cached;
                return;
            }

            var view = e.NewValue == null ? null : Create(e.NewValue);
            if (screen != null)
            {
                screen.AttachView(view);
            }

            host.Content = view;
        }

        /// <summary>
        /// Creates the view of a model, its DataContext the model, each Button named after a method of the model
        /// calling that method, and enabled by the model's Can property of the same name where it has one.
        /// </summary>
        internal static UIElement Create(object model)
        {
            var type = model.GetType();
            var name = type.FullName.Replace(".ViewModels.", ".Views.");
            if (name.EndsWith("ViewModel"))
            {
                name = name.Substring(0, name.Length - "Model".Length);
            }

            // This stub looks only in the model's own assembly. Caliburn.Micro's view locator
            // searches every assembly in AssemblySource.
            var viewType = type.Assembly.GetType(name);
            if (viewType == null || viewType == type || !typeof(FrameworkElement).IsAssignableFrom(viewType))
            {
                return new TextBlock { Text = "Cannot find view for " + type };
            }

            var view = (FrameworkElement)System.Activator.CreateInstance(viewType);
            view.DataContext = model;
            // This stub wires only buttons, to public parameterless methods. Caliburn.Micro's
            // conventions also bind other named controls to the model's property of the same name.
            foreach (var method in type.GetMethods(BindingFlags.Public | BindingFlags.Instance).Where(m => m.GetParameters().Length == 0))
            {
                var button = view.FindName(method.Name) as ButtonBase;
                if (button == null)
                {
                    continue;
                }

                var action = method;
                button.Click += (sender, e) => action.Invoke(model, null);
                if (type.GetProperty("Can" + method.Name) != null)
                {
                    button.SetBinding(UIElement.IsEnabledProperty, new Binding("Can" + method.Name));
                }
            }

            return view;
        }
    }
}
