// Stand-in for Caliburn.Micro's WPF platform: shows a view model in a window.
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace Caliburn.Micro
{
    public interface IWindowManager
    {
        Task ShowWindowAsync(object rootModel, object context = null, IDictionary<string, object> settings = null);
    }

    public class WindowManager : IWindowManager
    {
        /// <summary>
        /// Creates and binds the model's view, shows it (a view that is not a Window is put in
        /// one) and activates the model. The window is shown before this returns; the returned
        /// task is the activation. Closing the window asks the model's CanCloseAsync and
        /// deactivates and closes the model. settings are not applied.
        /// </summary>
        public Task ShowWindowAsync(object rootModel, object context = null, IDictionary<string, object> settings = null)
        {
            var view = ViewLocator.LocateForModel(rootModel, null, context);
            ViewModelBinder.Bind(rootModel, view, context);
            var window = view as Window ?? new Window { Content = view, SizeToContent = SizeToContent.WidthAndHeight };

            var closeConfirmed = false;
            window.Closing += async (sender, e) =>
            {
                if (closeConfirmed || !(rootModel is IGuardClose guard))
                {
                    return;
                }
                var canClose = guard.CanCloseAsync(CancellationToken.None);
                if (canClose.IsCompleted)
                {
                    e.Cancel = !canClose.Result;
                    return;
                }
                // The answer comes later: keep the window now and close it again if allowed.
                e.Cancel = true;
                if (await canClose)
                {
                    closeConfirmed = true;
                    window.Close();
                }
            };
            window.Closed += async (sender, e) =>
            {
                await ScreenExtensions.TryDeactivateAsync(rootModel, true);
            };

            var activation = ScreenExtensions.TryActivateAsync(rootModel);
            window.Show();
            return activation;
        }
    }
}
