/*
 * Handles navigation from a single root page. Page factories are registered per view id, and pages
 * are pushed and popped modally on the main thread without animation. RegisterRootPage must be
 * called before NavigateModal, and the pop methods do nothing to the stack when no root page is
 * set. Navigate completes at once without navigating.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;
using HeadExtension.Core.Services;
using Xamarin.Essentials;

namespace RemoteApp.Forms.Services
{
    public class NavigationService : INavigationService
    {
        private Page _rootPage;
        /// <summary>
        /// A factory runs on every navigation to its view id, so the factory decides whether a page
        /// is new or reused.
        /// </summary>
        private readonly Dictionary<ViewId, Func<Page>> _modalLookup = new Dictionary<ViewId, Func<Page>>();

        /// <summary>
        /// A missing root page throws. A view id that was never registered completes without
        /// navigating.
        /// </summary>
        public Task NavigateModal(ViewId viewId)
        {
            if (_rootPage == null)
            {
                throw new InvalidOperationException("Cannot navigate because no root page is set");
            }

            if (_modalLookup.TryGetValue(viewId, out var viewGetter))
            {
                // The page is created inside the main-thread callback, so page construction also
                // runs on the UI thread.
                return MainThread.InvokeOnMainThreadAsync(() => _rootPage.Navigation.PushModalAsync(viewGetter(), false));
            }

            return Task.CompletedTask;
        }

        public Task PopModal()
        {
            return MainThread.InvokeOnMainThreadAsync(() => _rootPage?.Navigation.PopModalAsync(false));
        }

        public Task PopAllModal()
        {
            return MainThread.InvokeOnMainThreadAsync(async () =>
            {
                if (_rootPage == null) return;
                // Pops one page at a time, awaiting each pop, until the modal stack is empty. With
                // three modals open it loops three times.
                while (_rootPage.Navigation.ModalStack.Count > 0)
                {
                    await _rootPage.Navigation.PopModalAsync(false);
                }
            });
        }
        
        public void RegisterRootPage(Page navigableElement)
        {
            _rootPage = navigableElement;
        }

        public void RegisterModal(ViewId viewId, Func<Page> viewGetter)
        {
            // The first registration for a view id wins, and later ones are ignored.
            if(!_modalLookup.ContainsKey(viewId))
            {
                _modalLookup.Add(viewId, viewGetter);
            }
        }

        public Task Navigate(ViewId viewId)
        {
            return Task.CompletedTask;
        }
    }
}
