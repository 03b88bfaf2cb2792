/*
 * Handles the sites tree and its toolbar through the window's view model. Selecting a node sends
 * the owning site's Id on the TreeElementChanged token, and for a group whose sample points aren't
 * loaded it also sends a refresh request. New Site and New Group add models directly to the view
 * model, giving them the signed-in user's permissions, while Delete only sends the selected name
 * on a confirmation token.
 */
using GalaSoft.MvvmLight.Messaging;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Helpers;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Models;
using OBLAVIK.Melletor.GasAnalyserManager.Client.ViewModels;
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.Views
{
    /// <summary>
    /// The sites tree and the editor of its selected site or group. Selecting a site builds its
    /// ID labels cache; selecting a group loads its IDs.
    /// </summary>
    public partial class SitesView : UserControl
    {
        public SitesView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Every handler reads state through this cast, so DataContext must be a
        /// MainWindowViewModel before any button or selection event fires, or the cast throws.
        /// </summary>
        private MainWindowViewModel ViewModel => (MainWindowViewModel)DataContext;

        private void OnSelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (e.NewValue is TopLevelGroupModel site)
            {
                Messenger.Default.Send(site.Id, MessengerTokens.TreeElementChanged);
            }
            else if (e.NewValue is SecondLevelGroupModel group)
            {
                // A group reports its parent's Id, so listeners always get a site Id whether a
                // site or one of its groups is selected.
                Messenger.Default.Send(group.ParentId, MessengerTokens.TreeElementChanged);
                // The request is sent only while SPLoaded is false, so selecting an already loaded
                // group again doesn't ask for a reload.
                if (!group.SPLoaded)
                {
                    Messenger.Default.Send(new SecondLevelGroupRefreshRequestMessage(group.Id, false, false));
                }
            }
        }

        private void OnNewSite(object sender, RoutedEventArgs e)
        {
            ViewModel.TopLevelGroups.Add(new TopLevelGroup { Name = string.Empty }, true, true);
            // A new site takes the signed-in user's permissions, as a loaded one does.
            ViewModel.TopLevelGroups.Last().OnUpdatePermissions(ViewModel.Account.User?.Role?.UserPermissions ?? new List<UserPermission>());
        }

        private void OnNewGroup(object sender, RoutedEventArgs e)
        {
            // The target is the selected site, or else the parent of the selected group found by
            // Id; with nothing selected the lookup uses Id 0.
            var site = ViewModel.CurrentSite ?? ViewModel.TopLevelGroups.FindById(ViewModel.CurrentGroup?.ParentId ?? 0);
            // A site with Id 0 gets no group, so New Group does nothing until the chosen site has
            // a nonzero Id.
            if (site != null && site.Id != 0)
            {
                var group = new SecondLevelGroupModel(site, ViewModel.Account.User?.Role?.UserPermissions ?? new List<UserPermission>());
                site.Groups.Add(group);
                site.IsExpanded = true;
                group.IsSelected = true;
            }
        }

        private void OnDelete(object sender, RoutedEventArgs e)
        {
            // A selected site takes precedence over a group, and nothing is removed here; the name
            // goes out for confirmation.
            if (ViewModel.CurrentSite != null)
            {
                Messenger.Default.Send(ViewModel.CurrentSite.Name, MessengerTokens.DeleteTLGConfirm);
            }
            else if (ViewModel.CurrentGroup != null)
            {
                Messenger.Default.Send(ViewModel.CurrentGroup.Name, MessengerTokens.DeleteSLGConfirm);
            }
        }
    }
}
