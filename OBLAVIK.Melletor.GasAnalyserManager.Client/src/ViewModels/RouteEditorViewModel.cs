/*
 * Drives a WPF route editor. It loads sampling routes from GasAnalyserManagerService, lets the
 * user build a route from a tree of sites and groups and their sample points, and reorders, saves,
 * deletes and uploads routes to connected instruments. Components talk through the MvvmLight
 * Messenger: choosing a route sends RouteSelectionChanged, which reloads its members; choosing a
 * tree node sends LoadSamplePoints; a new site list sends LoadExistingRoutes. IsEditingEnabled,
 * IsDirty and IsNew, together with the four permission flags, decide which commands are enabled.
 * Switching CurrentRoute while there are unsaved edits asks whether to save the outgoing route
 * first. Before each save, route activities by other users since LastSyncTime are replayed through
 * SyncRoute.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using Newtonsoft.Json;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Helpers;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Models;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Services;
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Properties;
using Application = System.Windows.Application;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.ViewModels
{
    /// <summary>
    /// This ViewModel exposes all the necessary properties and commands to interact with sampling routes
    /// </summary>
    public class RouteEditorViewModel : ViewModelBase
    {
        /// <summary>
        /// When true, ExecuteSave saves _previousRoute with the routeMemberItems buffer instead of
        /// CurrentRoute with CurrentRouteMembers. SavePreviousRouteItemData sets it, and
        /// UpdateRoute clears it after every create or update call.
        /// </summary>
        private bool _usePreviousRoute = false;
        private SamplingRouteModel _currentRouteItem;
        /// <summary>
        /// The route that was current before the latest CurrentRoute assignment. The prompt and
        /// save in SavePreviousRouteItemData refer to it.
        /// </summary>
        private SamplingRouteModel _previousRoute;
        private bool _isNameFocused;
        private bool _isEditingEnabled;
        /// <summary>
        /// Holds whatever the tree has selected. LoadSamplePoints, CanAddFocusedGroup and the add
        /// methods check its runtime type to tell a site from a group.
        /// </summary>
        private object _currentTreeItem;
        private TopLevelGroupModelList _notEmptyTopLevelGroups;
        private Guid _currentUser;
        /// <summary>
        /// Set only by the SetProWarning message and passed unchanged to UploadRoutesAsync.
        /// </summary>
        private bool showwarning;

        private TopLevelGroupModelList topLevelGroupModelList;
        private SamplingRouteCollectionModel samplingRouteList;
        /// <summary>
        /// Buffer for the members of the outgoing route while it is saved as the previous route. It
        /// is filled just before that save and cleared right after.
        /// </summary>
        private readonly ObservableCollection<RouteItemModel> routeMemberItems = new ObservableCollection<RouteItemModel>();
        private ObservableCollection<SamplePoint> samplePointList;
        private ObservableCollection<SamplePoint> selectedSamplePoints;
        private SamplePoint selectedSamplePoint;
        private ObservableCollection<RouteItemModel> currentRouteMembers;
        private RouteItemModel firstSelectedRouteMember;
        private string saveResultMessage;
        private IMessageBox confirmPrompt;
        private GasAnalyserManagerService gam;
        private readonly ConnectedInstrumentsService connectedInstrumentsService;
        private RelayCommand _addFocussedGroupItemCommand;
        private RelayCommand<object> _addFocussedSamplePointItemsCommand;
        private RelayCommand<object> _removeFocussedItemsCommand;
        private RelayCommand<object> _moveUpSelectedItemsCommand;
        private RelayCommand<object> _moveDownSelectedItemsCommand;

        /// <summary>
        /// Gets or sets the current route model.
        /// </summary>
        /// <value>
        /// The current route model.
        /// </value>
        /// <remarks>
        /// It is responsible for saving old route before initializing new
        /// </remarks>
        private SamplingRouteModel CurrentRoute
        {
            get { return _currentRouteItem; }
            set
            {
                // The outgoing route is captured before the save check runs, so the prompt and any
                // save refer to the route being left, not the new one.
                _previousRoute = _currentRouteItem;
                // This is an async void call, so the setter does not wait for it. It runs
                // synchronously up to its first await, so any dialog is answered before Set runs.
                // If the user chose to save, the new route is stored while that save is still
                // running.
                SavePreviousRouteItemData();
                Set(() => CurrentRoute, ref _currentRouteItem, value);
                // The constructor handles this message with OnRouteSelectionChanged, which reloads
                // the members shown for the new route.
                Messenger.Default.Send(new RouteSelectionChanged());

                UploadCommand.RaiseCanExecuteChanged();
                EditCommand.RaiseCanExecuteChanged();
                RemoveCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is name focused.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is name focused; otherwise, <c>false</c>.
        /// </value>
        public bool IsNameFocused
        {
            get { return _isNameFocused; }
            set { Set(ref _isNameFocused, value); }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is editing enabled.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is editing enabled; otherwise, <c>false</c>.
        /// </value>
        public bool IsEditingEnabled
        {
            get { return _isEditingEnabled; }
            set
            {
                // Editing mode gates Edit, Remove, New and Cancel, so each of them is re-evaluated
                // on every change.
                Set("IsEditingEnabled", ref _isEditingEnabled, value);
                EditCommand.RaiseCanExecuteChanged();
                RemoveCommand.RaiseCanExecuteChanged();
                NewCommand.RaiseCanExecuteChanged();
                CancelCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Updates the user.
        /// </summary>
        /// <param name="user">The user.</param>
        public void UpdateUser(Guid user, List<Data.UserPermission> permission)
        {
            // Takes the same path as the UpdatePermissions message registered in the constructor.
            OnUpdatePermissions((user, permission));
        }

        /// <summary>
        /// Gets or sets the currently selected Group or Site in the tree.
        /// </summary>
        /// <value>
        /// The currently selected item.
        /// </value>
        public object SelectedSourceItem
        {
            get { return _currentTreeItem; }
            set
            {
                Set(() => SelectedSourceItem, ref _currentTreeItem, value);
                // The handler starts LoadSamplePoints without awaiting it. SamplePointList
                // therefore fills in after this setter returns.
                Messenger.Default.Send(new LoadSamplePoints());
            }
        }

        /// <summary>
        /// Gets or sets the not empty top level groups.
        /// </summary>
        /// <value>
        /// The not empty top level groups.
        /// </value>
        public TopLevelGroupModelList NotEmptyTopLevelGroups
        {
            get { return _notEmptyTopLevelGroups; }
            set { Set("NotEmptyTopLevelGroups", ref _notEmptyTopLevelGroups, value); }
        }
                   
        /// <summary>
        /// Gets or sets the current user.
        /// </summary>
        /// <value>
        /// The current user.
        /// </value>
        public Guid CurrentUser
        {
            get { return _currentUser; }
            set { Set("CurrentUser", ref _currentUser, value); }
        }

        /// <summary>
        /// Gets or sets the top level groups.
        /// </summary>
        /// <value>
        /// The top level groups.
        /// </value>
        public TopLevelGroupModelList TopLevelGroups
        {
            get { return topLevelGroupModelList; }
            set { Set("TopLevelGroups", ref topLevelGroupModelList, value); }
        }

        /// <summary>
        /// Gets or sets the sampling route list.
        /// </summary>
        /// <value>
        /// The sampling route list.
        /// </value>
        public SamplingRouteCollectionModel SamplingRouteList
        {
            get { return samplingRouteList; }
            set { Set("SamplingRouteList", ref samplingRouteList, value); }
        }

        /// <summary>
        /// Gets or sets the list of sample points for the currently selected group.
        /// </summary>
        /// <value>
        /// The list of sample points.
        /// </value>
        public ObservableCollection<SamplePoint> SamplePointList
        {
            get { return samplePointList; }
            set { Set("SamplePointList", ref samplePointList, value); }
        }

        /// <summary>
        /// Gets or sets the selected sample points.
        /// </summary>
        /// <value>
        /// The selected sample points.
        /// </value>
        public ObservableCollection<SamplePoint> SelectedSamplePoints
        {
            get { return selectedSamplePoints; }
            set { Set("SelectedSamplePoints", ref selectedSamplePoints, value); }
        }

        /// <summary>
        /// Gets or sets the selected sample point.
        /// </summary>
        /// <value>
        /// The selected sample point.
        /// </value>
        public SamplePoint SelectedSamplePoint
        {
            get { return selectedSamplePoint; }
            set
            {
                Set("SelectedSamplePoint", ref selectedSamplePoint, value);
                AddFocussedSamplePointItemsCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Gets or sets the name of the route.
        /// </summary>
        /// <value>
        /// The name of the route.
        /// </value>
        public string RouteName
        {
            // The getter reads Route.Name while the setter writes CurrentRoute.Name. When
            // CurrentRoute is null the getter returns null, which makes CanSave false.
            get { return CurrentRoute?.Route.Name; }
            set
            {
                if (CurrentRoute != null)
                {
                    if (CurrentRoute.Name != value)
                    {
                        // The route is marked dirty only on a real change, so assigning the same
                        // name leaves IsDirty as it is.
                        IsDirty = true;
                    }
                    CurrentRoute.Name = value;
                }
                // Raised even when CurrentRoute is null so the bound text box clears. SaveCommand
                // is re-evaluated because CanSave depends on the name.
                RaisePropertyChanged("RouteName");
                SaveCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Gets or sets the current route members.
        /// </summary>
        /// <value>
        /// The current route members.
        /// </value>
        public ObservableCollection<RouteItemModel> CurrentRouteMembers
        {
            get { return currentRouteMembers; }
            set
            {
                // Plain assignment that raises PropertyChanged on every set, even for the same
                // reference, so the view always rebinds to the new collection.
                currentRouteMembers = value; RaisePropertyChanged("CurrentRouteMembers");
            }
        }
        /// <summary>
        /// Gets or sets the first selected route member.
        /// </summary>
        /// <value>
        /// The first selected route member.
        /// </value>
        public RouteItemModel FirstSelectedRouteMember
        {
            get { return firstSelectedRouteMember; }
            set
            {
                // The first selected member enables Remove, Move up and Move down. It also sets
                // where the add methods insert new entries.
                Set("FirstSelectedRouteMember", ref firstSelectedRouteMember, value);
                RemoveFocussedItemsCommand.RaiseCanExecuteChanged();
                MoveUpSelectedItemsCommand.RaiseCanExecuteChanged();
                MoveDownSelectedItemsCommand.RaiseCanExecuteChanged();
            }
        }



        /// <summary>
        /// Gets or sets the save result message.
        /// </summary>
        /// <value>
        /// The save result message.
        /// </value>
        public string SaveResultMessage
        {
            get { return saveResultMessage; }
            set { Set("SaveResultMessage", ref saveResultMessage, value); }
        }

        /// <summary>
        /// Gets the add focussed group item command.
        /// </summary>
        /// <value>
        /// The add focussed group item command.
        /// </value>
        public RelayCommand AddFocussedGroupItemCommand
        {
            get
            {
                // Every command is created on first access and cached, so the view and the
                // RaiseCanExecuteChanged calls always use the same instance.
                return _addFocussedGroupItemCommand
                  ?? (_addFocussedGroupItemCommand = new RelayCommand(
                    AddFocusedGroupItem,
                    CanAddFocusedGroup));
            }
        }

        /// <summary>
        /// Gets the add focussed sample point items command.
        /// </summary>
        /// <value>
        /// The add focussed sample point items command.
        /// </value>
        public RelayCommand<object> AddFocussedSamplePointItemsCommand
        {
            get
            {
                return _addFocussedSamplePointItemsCommand
                  ?? (_addFocussedSamplePointItemsCommand = new RelayCommand<object>(
                    o =>
                    {
                        // The command parameter is cast to IList. Every element must be a
                        // SamplePoint, because AddFocusedSamplePoints casts each one in its
                        // foreach.
                        AddFocusedSamplePoints((IList)o);
                    },
                    o =>
                    {
                        return CanAddFocusedSamplePoints();
                    }));
            }
        }

        /// <summary>
        /// Gets the remove focussed items command.
        /// </summary>
        /// <value>
        /// The remove focussed items command.
        /// </value>
        public RelayCommand<object> RemoveFocussedItemsCommand
        {
            get
            {
                return _removeFocussedItemsCommand
                  ?? (_removeFocussedItemsCommand = new RelayCommand<object>(
                    p =>
                    {
                        RemoveItemsFromRoute(p);
                    },
                    p =>
                    {
                        // Remove and both move commands are enabled only by
                        // FirstSelectedRouteMember. The selected list passed as the parameter is
                        // not checked here.
                        return FirstSelectedRouteMember != null;
                    }));
            }
        }
        /// <summary>
        /// Gets the move up selected items command.
        /// </summary>
        /// <value>
        /// The move up selected items command.
        /// </value>
        public RelayCommand<object> MoveUpSelectedItemsCommand
        {
            get
            {
                return _moveUpSelectedItemsCommand
                  ?? (_moveUpSelectedItemsCommand = new RelayCommand<object>(
                    p =>
                    {
                        MoveUpSelectedItems(p);
                    },
                    p =>
                    {
                        return FirstSelectedRouteMember != null;
                    }));
            }
        }
        /// <summary>
        /// Gets the move down selected items command.
        /// </summary>
        /// <value>
        /// The move down selected items command.
        /// </value>
        public RelayCommand<object> MoveDownSelectedItemsCommand
        {
            get
            {
                return _moveDownSelectedItemsCommand
                  ?? (_moveDownSelectedItemsCommand = new RelayCommand<object>(
                    p =>
                    {
                        MoveDownSelectedItems(p);
                    },
                    p =>
                    {
                        return FirstSelectedRouteMember != null;
                    }));
            }
        }

        #region Save commands

        private RelayCommand _saveCommand;
        /// <summary>
        /// Gets the save command.
        /// </summary>
        /// <value>
        /// The save command.
        /// </value>
        public RelayCommand SaveCommand
        {
            get
            {
                // Enabled only while editing and when CanSave holds. The lambda discards the Task
                // from ExecuteSave, so the command returns before the save ends; HandleSaveResult
                // reacts when the result message arrives.
                return _saveCommand
                  ?? (_saveCommand = new RelayCommand(
                    () =>
                    {
                        ExecuteSave();
                    },
                    () => CanSave() && IsEditingEnabled));
            }
        }

        private RelayCommand _cancelCommand;
        /// <summary>
        /// Gets the cancel command.
        /// </summary>
        /// <value>
        /// The cancel command.
        /// </value>
        public RelayCommand CancelCommand
        {
            get
            {
                return _cancelCommand
                  ?? (_cancelCommand = new RelayCommand(
                    async () =>
                    {
                        // ExecuteCancel turns editing off first, so CanExecute for this command
                        // becomes false while the cancel is still running.
                        await ExecuteCancel();
                    },
                    () => IsEditingEnabled));
            }
        }

        private RelayCommand newCommand;
        /// <summary>
        /// Gets the new command.
        /// </summary>
        /// <value>
        /// The new command.
        /// </value>
        public RelayCommand NewCommand
        {
            get
            {
                // A new route can be started only outside editing mode and with the CreateRoute
                // permission.
                return newCommand ??
                       (newCommand = new RelayCommand(
                                         () => { CreateNewRoute(); },
                                         () => !IsEditingEnabled && CanCreate));
            }
        }

        private RelayCommand editCommand;
        /// <summary>
        /// Gets the edit command.
        /// </summary>
        /// <value>
        /// The edit command.
        /// </value>
        public RelayCommand EditCommand
        {
            get
            {
                // Editing needs a current route, no edit already in progress, and the EditRoute
                // permission.
                return editCommand ??
                       (editCommand = new RelayCommand(
                                          () => { EditExistingRoute(); },
                                          () => CurrentRoute != null && !IsEditingEnabled && CanEdit));
            }
        }

        private RelayCommand removeCommand;
        /// <summary>
        /// Gets the remove command.
        /// </summary>
        /// <value>
        /// The remove command.
        /// </value>
        public RelayCommand RemoveCommand
        {
            get
            {
                return removeCommand ??
                       (removeCommand = new RelayCommand(
                                            async () => { await DeleteSelectedRoutes(); },
                                            () => { 
                                                // Deletion works on the checked routes, not on
                                                // CurrentRoute. It needs at least one route with
                                                // SelectedForUpl set, no edit in progress, and the
                                                // DeleteRoute permission.
                                                if (SamplingRouteList != null)
                                                {
                                                    if (SamplingRouteList.Any(route => route.SelectedForUpl)&& IsEditingEnabled == false)
                                                    {
                                                        return CanDelete;
                                                    }
                                                }
                                                return false;
                                            }));
            }
        }

        private RelayCommand<Window> uploadCommand;
        /// <summary>
        /// Gets the upload command.
        /// </summary>
        /// <value>
        /// The upload command.
        /// </value>
        public RelayCommand<Window> UploadCommand
        {
            get
            {
                // Upload is enabled only with the permission, a non-empty route list, no
                // communications task running, at least one connected instrument, and at least one
                // checked route.
                return uploadCommand ??
                       (uploadCommand = new RelayCommand<Window>(
                                            w =>
                                            {
                                                // More than ten checked routes stop the upload with
                                                // an error: eleven are refused and exactly ten go
                                                // ahead. When the list is null, the lifted
                                                // comparison null > 10 is false, so the check
                                                // passes.
                                                if (SamplingRouteList?.Count(r => r.SelectedForUpl) > 10)
                                                {
                                                    MessageBox.Show(Resources.MoreThanTenRouteCantSavedMessage,
                                                        Resources.RoutesTabTitleLabel, MessageBoxButton.OK, MessageBoxImage.Error,
                                                        MessageBoxResult.OK);
                                                    return;
                                                }
                                                // UploadSamplePointGroup is async void, so the
                                                // command returns while the upload flow is still
                                                // running.
                                                UploadSamplePointGroup(w);
                                            },
                                            (i) => CanUpload
                                                   && SamplingRouteList != null && SamplingRouteList.Any()
                                                   && !connectedInstrumentsService.IsCommunicationsTaskRunning
                                                   && connectedInstrumentsService.ConnectedInstruments.Any()
                                                   && SamplingRouteList.Any(r => r != null && r.SelectedForUpl)
                                            ));
            }
        }
        #endregion

        /// <summary>
        /// Gets or sets a value indicating whether this instance is dirty.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is dirty; otherwise, <c>false</c>.
        /// </value>
        public bool IsDirty { get => _isDirty; internal set {
                // The CheckUnsaved message is sent only on a real change, and it goes out before
                // Set stores the new value.
                if (_isDirty != value)
                {
                    Messenger.Default.Send("", MessengerTokens.CheckUnsaved);
                }
                Set(ref _isDirty, value); 
            } 
        }
        private bool _isDirty;

        /// <summary>
        /// Gets or sets a value indicating whether this instance is new.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is new; otherwise, <c>false</c>.
        /// </value>
        private bool IsNew { get; set; }

        /// <summary>
        /// The four permission flags are set only by OnUpdatePermissions. They are combined with
        /// the editing state in the commands' CanExecute checks.
        /// </summary>
        private bool canCreate;
        /// <summary>
        /// Specifies if the user can create new routes
        /// </summary>
        public bool CanCreate
        {
            get { return canCreate; }
            set { Set("CanCreate", ref canCreate, value); }
        }

        private bool canDelete;
        /// <summary>
        /// Specifies if the user can remove routes
        /// </summary>
        public bool CanDelete
        {
            get { return canDelete; }
            set { Set("CanDelete", ref canDelete, value); }
        }

        private bool canEdit;
        /// <summary>
        /// Specifies if the user can edit routes
        /// </summary>
        public bool CanEdit
        {
            get { return canEdit; }
            set { Set("CanEdit", ref canEdit, value); }
        }

        private bool canUpload;
        /// <summary>
        /// Specifies if the user can upload routes
        /// </summary>
        public bool CanUpload
        {
            get { return canUpload; }
            set { Set("CanUpload", ref canUpload, value); }
        }

        /// <summary>
        /// Gets or sets the last synchronize time.
        /// </summary>
        /// <value>
        /// The last synchronize time.
        /// </value>
        public DateTime LastSyncTime { get; set; }

       
            
            
    #region Constructor

        /// <summary>
        /// Stores the services and registers every Messenger handler against this instance. All
        /// later loading starts from these messages, not from the constructor.
        /// </summary>
        public RouteEditorViewModel(GasAnalyserManagerService service, IMessageBox msgs, ConnectedInstrumentsService connectedInstrumentsService)
        {
            gam = service;
            this.connectedInstrumentsService = connectedInstrumentsService;
            confirmPrompt = msgs;
            

            // ExecuteSave itself sends this result message, so every save result comes back
            // through HandleSaveResult.
            Messenger.Default.Register<SaveChangesResult<SamplingRoute>>(this, (a) => HandleSaveResult(a));
            // Permissions arrive as a (user, permissions) tuple under the UpdatePermissions token,
            // in the same shape that UpdateUser passes on.
            Messenger.Default.Register<(Guid, List<Data.UserPermission>)>(this, MessengerTokens.UpdatePermissions, (i) => OnUpdatePermissions(i));
            Messenger.Default.Register<bool>(this, MessengerTokens.SetProWarning, (i) => showwarning = i);
            // A new site and group tree replaces TopLevelGroups and then reloads the routes, which
            // UpdateRouteMembers resolves against that tree. A Sender of any other type leaves
            // TopLevelGroups null.
            Messenger.Default.Register<NewSitesAndGroupListAvailable>(this, (n) =>
            {
                TopLevelGroups = n.Sender as TopLevelGroupModelList;
                Messenger.Default.Send<LoadExistingRoutes>(new LoadExistingRoutes());
            });

            // The async lambda is registered as a plain Action, so the Messenger does not wait for
            // it. The filtering goes on across the awaited service calls after Send returns.
            Messenger.Default.Register<NotEmptySitesAndGroupList>(this, async (n) =>
            {
                // A fresh list is built on every message. If Sender is not a
                // TopLevelGroupModelList, NotEmptyTopLevelGroups stays empty.
                NotEmptyTopLevelGroups = new TopLevelGroupModelList();
                if (n.Sender is TopLevelGroupModelList list)
                {
                    foreach (var topSite in list)
                    {
                        var filteredGroups = new ObservableCollection<SecondLevelGroupModel>();
                        foreach (var group in topSite.Groups)
                        {
                            // A group is kept only if the service reports sample points for it. A
                            // site with no remaining groups is left out. The sites are the main
                            // tree's, so their own Groups stay as they are.
                            if (await IsExistsSamplePointsAsync(topSite.Id, group.Id))
                            {
                                filteredGroups.Add(group);
                            }
                        }
                        // A site is kept when at least one of its groups has sample points. Each
                        // group costs one service call, so a site with three groups makes three
                        // calls.
                        if (filteredGroups.Any())
                        {
                            NotEmptyTopLevelGroups.Add(topSite);
                        }
                    }
                }
                // Routes are reloaded only after the filtered list is complete.
                Messenger.Default.Send<LoadExistingRoutes>(new LoadExistingRoutes());
                // Raised through the dispatcher, so can-execute re-evaluation runs on the UI
                // thread whichever thread the awaited calls resumed on.
                Application.Current?.Dispatcher.Invoke(() => AddFocussedGroupItemCommand.RaiseCanExecuteChanged());
            });

            Messenger.Default.Register<RouteSelectionChanged>(this, async (n) =>
            {
                // Loads the members of whatever CurrentRoute holds when the message is handled.
                await OnRouteSelectionChanged();
            });
            Messenger.Default.Register<LoadExistingRoutes>(this, async (n) =>
            {
                await GetRoutes();
            });
            Messenger.Default.Register<LoadSamplePoints>(this, async (n) =>
            {
                // handle task without awaiting it
                TaskUtilities.FireAndForgetSafeAsync(LoadSamplePoints(), null);
            });

            // After a delete, each checked route is reloaded through UpdateRouteMembers. That call
            // also removes entries whose site, group or sample point no longer resolves. The
            // route's List is rebuilt from the surviving items' Data, and the shown members are
            // replaced when the route is the current one.
            Messenger.Default.Register<string>(this, (MessengerTokens.UpdateRoutesAfterDelete), async (n) =>
            {
                if (SamplingRouteList != null)
                {
                    foreach (SamplingRouteModel routeItem in SamplingRouteList)
                    {
                        if (routeItem.SelectedForUpl)
                        {
                            ObservableCollection<RouteItemModel> items = await UpdateRouteMembers(routeItem);
                            routeItem.Route.List = new ObservableCollection<RouteItem>(items.Select(x => x.Data));
                            if (CurrentRoute?.Route != null && routeItem.Route.Id == CurrentRoute.Route.Id)
                            {
                                CurrentRouteMembers = items;
                            }
                        }
                    }
                }
            });
            // The Task from ExecuteCancel is not awaited, so the handler returns before the routes
            // are reloaded.
            Messenger.Default.Register<string>(this, MessengerTokens.RevertUnsavedChanges, (i) =>
             { ExecuteCancel(); });
        }

#endregion

        private async Task<bool> IsExistsSamplePointsAsync(int siteId, int groupId)
        {
            return await gam.IsExistsSamplePointsAsync(siteId, groupId);
        }

        /// <summary>
        /// Builds a new collection from the service on every call and replaces SamplingRouteList,
        /// so earlier references to the list no longer change.
        /// </summary>
        private async Task GetRoutes()
        {
            List<SamplingRoute> routes = await gam.GetRoutesAsync();
            // Activities up to the load are in the list: a save replays only later ones.
            LastSyncTime = DateTime.Now;
            SamplingRouteCollectionModel modelList = new SamplingRouteCollectionModel();
            // A null result from the service gives an empty route list, not a null one.
            if (routes != null)
            {
                foreach (SamplingRoute route in routes)
                {
                    modelList.Add(route);
                }
            }
            SamplingRouteList = modelList;
            
            foreach (SamplingRouteModel route in SamplingRouteList)
            {
                // Every loaded route reports SelectedForUpl changes, which let the checkboxes
                // drive CurrentRoute.
                route.PropertyChanged += Route_PropertyChanged;
            }
            // Routes added later are subscribed through NewItems. An indexer replacement, as in
            // SyncRoute, raises Replace with NewItems set, so replaced models are subscribed too.
            SamplingRouteList.CollectionChanged += delegate (object s, NotifyCollectionChangedEventArgs e)
            {
                if (e.NewItems != null)
                {
                    foreach (var route in e.NewItems)
                    {
                        ((SamplingRouteModel)route).PropertyChanged += Route_PropertyChanged;
                    }
                }
            };
        }

        private void Route_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only checkbox changes count. Checking or unchecking any route picks the current
            // route again.
            if (e.PropertyName == "SelectedForUpl")
            {
               UpdateCurrentRoute();
            }
        }

        private void UpdateCurrentRoute()
        {
            // The first checked route in list order becomes current. For routes [A, B, C] with B
            // and C checked, B is chosen. If nothing is checked, CurrentRoute stays as it is.
            List<SamplingRouteModel> models = SamplingRouteList?.Where(route => route.SelectedForUpl).ToList();
            if (models != null && models.Any())
            {
                // The assignment always goes through the CurrentRoute setter, so the
                // unsaved-changes prompt can appear even when the same route is assigned again.
                CurrentRoute = models.First();
            }
        }

        /// <summary>
        /// Saves the state of the previous route item data.
        /// </summary>
        private async void SavePreviousRouteItemData()
        {
            // Acts only when the outgoing route has unsaved edits in editing mode. Otherwise the
            // route switch goes ahead silently.
            if (IsDirty && IsEditingEnabled)
            {
                // A route that cannot be saved, because it has no name or no members, is only
                // announced and never saved.
                if (!CanSave())
                {
                    if (MessageBox.Show(string.Format(Resources.RouteCantSavedMessage, 
                                    _previousRoute?.Name), Resources.RouteMessageTitleLabel, 
                                    MessageBoxButton.OK, MessageBoxImage.Warning, 
                                    MessageBoxResult.OK) == MessageBoxResult.OK)
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            // CurrentRoute still holds the outgoing route here, because the setter
                            // calls this method before Set. The unsavable route is the one removed
                            // from the list.
                            SamplingRouteList?.Remove(CurrentRoute);
                            RaisePropertyChanged("SamplingRouteList");
                            IsDirty = false;
                            IsNew = false;
                            IsEditingEnabled = false;
                        });
                    }
                    // Returns before the reload and command refresh below, because the edit state
                    // has already been reset.
                    return;
                }

                if (MessageBox.Show(string.Format(Resources.RouteChangedMessage, _previousRoute?.Name), Resources.RouteMessageTitleLabel,
                    MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) == MessageBoxResult.Yes)
                {
                    // Tells ExecuteSave to save _previousRoute and the buffered members, not the
                    // route being switched to.
                    _usePreviousRoute = true;
                    // The members are copied because CurrentRouteMembers is replaced once the new
                    // route's members load.
                    foreach (RouteItemModel i in CurrentRouteMembers)
                    {
                        routeMemberItems.Add(i);
                    }
                    // With ConfigureAwait(false), the code after this await may run off the UI
                    // thread. That is why the UI updates below go through the dispatcher.
                    await ExecuteSave().ConfigureAwait(false);
                    routeMemberItems.Clear();
                }
                else
                {
                    // Declining drops the in-memory edits and leaves editing mode. The reload
                    // below then restores the stored routes.
                    IsDirty = false;

                    Application.Current.Dispatcher.Invoke(() =>
                    { IsEditingEnabled = false; } );
                }

                // In both branches the routes are reloaded from the service and the edit-related
                // commands are re-evaluated on the UI thread.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    Messenger.Default.Send(new LoadExistingRoutes());
                    UploadCommand.RaiseCanExecuteChanged();
                    EditCommand.RaiseCanExecuteChanged();
                    SaveCommand.RaiseCanExecuteChanged();
                    CancelCommand.RaiseCanExecuteChanged();
                });
            }
        }

        private void OnUpdatePermissions((Guid user, List<Data.UserPermission> permissions) i)
        {
            CurrentUser = i.user;
            // Each flag is true only when its permission is in the list. An empty list turns all
            // four off.
            CanCreate = i.permissions.Contains(Data.UserPermission.CreateRoute);
            CanDelete = i.permissions.Contains(Data.UserPermission.DeleteRoute);
            CanEdit = i.permissions.Contains(Data.UserPermission.EditRoute);
            CanUpload = i.permissions.Contains(Data.UserPermission.UploadToInstrument);
            // Editing can only be switched off here, never on: it stays on only if it was already
            // on and the user still has EditRoute.
            IsEditingEnabled = _isEditingEnabled && CanEdit;
        }

        /// <summary>
        /// Called when [route selection changed].
        /// </summary>
        private async Task OnRouteSelectionChanged()
        {
            // Nothing is loaded for no route or for an unsaved route with Id 0, such as one from
            // CreateNewRoute. The members shown stay as the caller left them.
            if (CurrentRoute == null || CurrentRoute.Route.Id == 0)
            {
                return;
            }
            RaisePropertyChanged("RouteName");
            // Members are fetched from the service and resolved against the tree, not taken from
            // the route model in the list.
            CurrentRouteMembers = await UpdateRouteMembers(CurrentRoute);
            AddFocussedGroupItemCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Re-fetches the route by Id and resolves each stored item against TopLevelGroups into a
        /// display model. Items whose site, group or sample point cannot be found are dropped from
        /// the result and then removed from the stored route. Sample points are fetched per group
        /// and reused while consecutive items share a group: items in groups 7, 7, 9 cause two
        /// fetches.
        /// </summary>
        private async Task<ObservableCollection<RouteItemModel>> UpdateRouteMembers(SamplingRouteModel routeFroUpdating)
        {
            List<SamplingRoute> routes = await gam.GetRoutesAsync(routeFroUpdating.Route.Id, true);
            ObservableCollection<RouteItemModel> modelRoute = new ObservableCollection<RouteItemModel>();
            TopLevelGroupModel topLevel = null;
            SecondLevelGroupModel secondlevel = null;
            SamplePointCollection groupSamplePointsCache = null;
            List<RouteItem> notfound = new List<RouteItem>();
            // Only the first route returned for the Id is used.
            if (routes[0].List != null)
            {
                foreach (var i in routes[0].List)
                {
                    // Each item is handled on its own. An exception is reported through
                    // RecordException, and that item is neither shown nor removed from the stored
                    // route.
                    try
                    {
                        // The parents are reset for each item so values from the previous item
                        // never carry over.
                        topLevel = null;
                        secondlevel = null;

                        //Check the topLevel in the route
                        topLevel = TopLevelGroups.FindById(i.TopLevelGroupId);
                        if (topLevel != null)
                        {
                            RouteItemModel rim = new RouteItemModel() { Data = i, TopLevelParent = topLevel };
                            if (secondlevel == null)
                            {
                                // An item without a group id is a whole-site entry. It is kept
                                // with only TopLevelParent set.
                                if (i.SecondLevelGroupId != null)
                                {
                                    secondlevel = topLevel.Groups.Where(g => g.Id == i.SecondLevelGroupId).FirstOrDefault();

                                    if (secondlevel != null)
                                    {
                                        rim.SecondLevelParent = secondlevel;
                                    }
                                    else
                                    {
                                        // The site exists but the group does not: the item is
                                        // marked for removal, and continue keeps it out of the
                                        // result.
                                        notfound.Add(i);
                                        continue;
                                    }

                                    // An item without a sample point id is a whole-group entry. It
                                    // is added with both parents and no point label.
                                    if (i.SamplePointId != null)
                                    {
                                        // Trace output to the console, showing each item's ids
                                        // next to the parent ids it resolved to.
                                        System.Console.WriteLine($"Routeitem {i.TopLevelGroupId}/{i.SecondLevelGroupId}/{i.SamplePointId}" +
                                            $"       parentTLG.id={topLevel.Id}    parentSLG.id = {secondlevel.Id}");

                                        // The cache belongs to the group of its first element. A
                                        // different group id triggers a new fetch for that group.
                                        if (groupSamplePointsCache == null ||
                                            groupSamplePointsCache[0].ParentSecondLevelGroupId != i.SecondLevelGroupId)
                                        {
                                            groupSamplePointsCache = await gam.GetSamplePointsForGroupAsync((int)i.SecondLevelGroupId);
                                        }

                                        if (groupSamplePointsCache != null)
                                        {
                                            if (groupSamplePointsCache[0].ParentSecondLevelGroupId == i.SecondLevelGroupId)
                                            {
                                                // The item's SamplePoint text is the label of the
                                                // matching point in the group.
                                                SamplePoint sp = groupSamplePointsCache.Find((sp) => sp.Id == i.SamplePointId);
                                                if (sp != null)
                                                {
                                                    rim.SamplePoint = sp.Label;
                                                }
                                                else
                                                {
                                                    // The point no longer exists: the item is marked for
                                                    // removal, and LoadSamplePoints is sent so the
                                                    // sample point pane is reloaded.
                                                    notfound.Add(i);
                                                    Messenger.Default.Send(new LoadSamplePoints());
                                                    continue;
                                                }
                                            }
                                        }

                                    }
                                }
                            }
                            modelRoute.Add(rim);
                        }
                        else
                        {
                            notfound.Add(i);
                        }

                    }
                    catch (Exception ex) {  Messenger.Default.Send(ex, MessengerTokens.RecordException); }
                }
            }

            // Each missing item is removed from the fetched route and the whole route is sent
            // again, so the service gets one update per removal. With three missing items there
            // are three updates, and the last one has all three gone.
            if (notfound.Any())
            {
                foreach (var item in notfound)
                {
                     routes[0].List.Remove(item);
                     await gam.UpdateRouteAsync(routes[0]);
               }
            }

            // The models follow the stored order of the route's items, minus the ones that were
            // dropped.
            return modelRoute;
        }

        /// <summary>
        /// Loads the sample points.
        /// </summary>
        /// <returns></returns>
        private async Task LoadSamplePoints()
        {
            // The exact type check means only second-level groups list sample points. A site,
            // nothing, or any other node clears the list.
            if (_currentTreeItem != null && _currentTreeItem.GetType() == typeof(SecondLevelGroupModel))
            {
                SamplePointCollection results = await gam.GetSamplePointsForGroupAsync(((SecondLevelGroupModel)_currentTreeItem).Id);
                ObservableCollection<SamplePoint> newlist = new ObservableCollection<SamplePoint>();
                foreach (SamplePoint sp in results)
                {
                    newlist.Add(sp);
                }
                SamplePointList = newlist;
            }
            else
            {
                SamplePointList = null;
            }

            // Both add commands depend on the tree selection and the point list, so both are
            // re-evaluated after loading.
            AddFocussedSamplePointItemsCommand.RaiseCanExecuteChanged();
            AddFocussedGroupItemCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Adds the whole group of sample points to Route.
        /// </summary>
        public void AddFocusedGroupItem()
        {
            // Needs both a tree selection and a current route; otherwise nothing is added.
            if (SelectedSourceItem == null)
            {
                return;
            }

            if (CurrentRoute == null)
            {
                return;
            }
            if (CurrentRouteMembers == null)
            {
                CurrentRouteMembers = new ObservableCollection<RouteItemModel>();
            }
            // Order here is only provisional: UpdateRoute renumbers every item from 1 on save.
            RouteItem newChild = new RouteItem() { Order = CurrentRouteMembers.Count };
            RouteItemModel rim = new RouteItemModel() { Data = newChild };
            //Check that it's the first level
            if (SelectedSourceItem.GetType() == typeof(TopLevelGroupModel))
            {
                // A site selection makes a whole-site entry, with only the site id set.
                newChild.TopLevelGroupId = ((TopLevelGroupModel)SelectedSourceItem).Id;
                rim.TopLevelParent = SelectedSourceItem as TopLevelGroupModel;
            }
            else if (SelectedSourceItem.GetType() == typeof(SecondLevelGroupModel))
            {
                // A group selection sets both ids. The parent site model is looked up in
                // TopLevelGroups by the group's ParentId.
                newChild.TopLevelGroupId = (SelectedSourceItem as SecondLevelGroupModel).ParentId;
                newChild.SecondLevelGroupId = ((SecondLevelGroupModel)SelectedSourceItem).Id;
                rim.SecondLevelParent = SelectedSourceItem as SecondLevelGroupModel;
                rim.TopLevelParent = topLevelGroupModelList.FindById((SelectedSourceItem as SecondLevelGroupModel).ParentId);
            }

            // ValidateItem rejects duplicates and entries that overlap a wider or narrower
            // existing entry, so nothing is inserted in those cases.
            if (ValidateItem(rim))
            {
                // The group goes before the selected member, or to the top when nothing is
                // selected. With [A, B, C] and B selected, the index is 1, giving [A, new, B, C].
                // Sample points instead go after the selection.
                int selected = FirstSelectedRouteMember == null ? 0 : CurrentRouteMembers.IndexOf(FirstSelectedRouteMember);
                CurrentRouteMembers.Insert(selected, rim);
                IsDirty = true;
                RemoveFocussedItemsCommand.RaiseCanExecuteChanged();
                SaveCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Determines whether this instance can add focused group.
        /// </summary>
        /// <returns>
        ///   <c>true</c> if this instance can add focussed group; otherwise, <c>false</c>.
        /// </returns>
        /// <remarks>
        /// If is exists on route - disable it
        /// </remarks>
        private bool CanAddFocusedGroup()
        {
            // Adding is disabled for a node already used as a parent of any member. Names are
            // compared ordinally, not ids, so two equally named groups under different sites block
            // each other.
            if (_currentTreeItem != null)
            {
                if (_currentTreeItem is SecondLevelGroupModel model)
                {
                    if (CurrentRouteMembers != null && CurrentRouteMembers.Any(r => r.SecondLevelParent != null && r.SecondLevelParent.Name.Equals(model.Name, StringComparison.Ordinal)))
                    {
                        return false;
                    }
                }

                if (_currentTreeItem is TopLevelGroupModel topModel)
                {
                    if (CurrentRouteMembers != null && CurrentRouteMembers.Any(r => r.TopLevelParent != null && r.TopLevelParent.Name.Equals(topModel.Name, StringComparison.Ordinal)))
                    {
                        return false;
                    }
                }
            }
            // With no tree selection the command is disabled. Any selected node that passed the
            // checks above enables it.
            return _currentTreeItem != null;
        }

        /// <summary>
        /// Determines whether this instance [can add focussed sample points].
        /// </summary>
        /// <returns>
        /// </returns>
        public bool CanAddFocusedSamplePoints()
        {
            // Only SelectedSamplePoint is checked, not the whole multi-selection. The command is
            // disabled once any member carries the same point id. ValidateItem does the group and
            // site checks at add time.
            if (SelectedSamplePoint != null && CurrentRouteMembers != null)
            {
                foreach (RouteItemModel rim in CurrentRouteMembers)
                {
                    if (rim.Data.SamplePointId.HasValue)
                    {
                        if (rim.Data.SamplePointId.Value == SelectedSamplePoint.Id)
                        {
                            return false;
                        }
                    }
                }
            }
            return SelectedSamplePoint != null;
        }

        /// <summary>
        /// Adds the focussed sample point.
        /// </summary>
        /// <param name="selectedItems">The selected items.</param>
        public void AddFocusedSamplePoints(IList selectedItems)
        {

            // Points can only go into a current route. An empty members collection is created when
            // there is none.
            if (CurrentRoute == null)
            {
                return;
            }
            if (CurrentRouteMembers == null)
            {
                CurrentRouteMembers = new ObservableCollection<RouteItemModel>();
            }
            foreach (SamplePoint sp in selectedItems)
            {
                // The first Data holds no ids. It is replaced below when the tree selection is a
                // group.
                RouteItemModel rim = new RouteItemModel() { Data = new RouteItem(), SamplePoint = sp.Label };
                rim.Data.Order = CurrentRouteMembers.Count;
                // Only with a group selected in the tree do the site, group and point ids get
                // filled in from the parents.
                if (SelectedSourceItem.GetType() == typeof(SecondLevelGroupModel))
                {
                    rim.SecondLevelParent = SelectedSourceItem as SecondLevelGroupModel;
                    rim.TopLevelParent = topLevelGroupModelList.FindById((SelectedSourceItem as SecondLevelGroupModel).ParentId);

                    rim.Data = new RouteItem { Order = CurrentRouteMembers.Count, SamplePointId = sp.Id, TopLevelGroupId = rim.TopLevelParent.Id, SecondLevelGroupId = rim.SecondLevelParent.Id };
                }

                if (ValidateItem(rim))
                {
                    // Each point goes after the selected member, and the selection then moves to
                    // it, so points keep their selection order. [A, B] with B selected and points
                    // p1, p2 gives [A, B, p1, p2]. With nothing selected, p1 goes to index 0 and
                    // p2 after it: [p1, p2, A, B].
                    int selected = FirstSelectedRouteMember == null ? 0 : CurrentRouteMembers.IndexOf(FirstSelectedRouteMember) + 1;
                    CurrentRouteMembers.Insert(selected, rim);
                    // Setting the selection here also re-evaluates Remove and the move commands.
                    FirstSelectedRouteMember = rim;
                    IsDirty = true;
                }
            }

            // These commands are re-evaluated once, after the loop, even if every point was
            // rejected.
            RemoveFocussedItemsCommand.RaiseCanExecuteChanged();
            SaveCommand.RaiseCanExecuteChanged();
            AddFocussedSamplePointItemsCommand.RaiseCanExecuteChanged();
        }
        /// <summary>
        /// Validates the item.
        /// </summary>
        /// <param name="newRouteItem">The new route item.</param>
        /// <returns></returns>
        private bool ValidateItem(RouteItemModel newRouteItem)
        {
            // Clears the previous message on every check, whether or not the item is accepted.
            SaveResultMessage = string.Empty;
            // Compares the new item against every member and stops at the first conflict. An empty
            // route accepts anything.
            foreach (RouteItemModel existingRouteItem in CurrentRouteMembers)
            {
                //Check for Dublicate
                if (existingRouteItem.Data.TopLevelGroupId == newRouteItem.TopLevelParent.Id &&
                    existingRouteItem.Data.SecondLevelGroupId == newRouteItem.Data.SecondLevelGroupId &&
                    existingRouteItem.Data.SamplePointId == newRouteItem.Data.SamplePointId)
                {
                    // An exact duplicate of the site, group and point ids is rejected. Note that
                    // the site id comes from TopLevelParent here.
                    return false;
                }

                // New Sample point Group with the same Id
                if (newRouteItem.Data.SamplePointId != null)
                {
                    // if sp to add, but existing itemlist already has group only
                    if (existingRouteItem.Data.SecondLevelGroupId == newRouteItem.Data.SecondLevelGroupId &&
                        existingRouteItem.Data.SamplePointId == null)
                    {
                        // A point is refused when its group is already in as a whole group. Other
                        // points of the same group do not block it; only exact duplicates do.
                        return false;
                    }
                    // or its whole site is already in the route
                    if (existingRouteItem.Data.TopLevelGroupId == newRouteItem.Data.TopLevelGroupId &&
                        existingRouteItem.Data.SecondLevelGroupId == null )
                    {
                        // A point is also refused when its whole site, an entry with no group id,
                        // is already in the route.
                        return false;
                    }

                    // A point passed this member's checks. The group and site rules below apply
                    // only to items without a point.
                    continue;
                }

                //group to add and group already has points or parent group added
                if (newRouteItem.Data.SecondLevelGroupId != null)
                {
                    // A whole group is refused when its site is already in as a whole, or when any
                    // point of the same site is in. That holds even when the point belongs to
                    // another group of the site.
                    if ((existingRouteItem.Data.TopLevelGroupId == newRouteItem.Data.TopLevelGroupId &&
                            existingRouteItem.Data.SecondLevelGroupId == null ) ||
                        (existingRouteItem.Data.TopLevelGroupId == newRouteItem.Data.TopLevelGroupId &&
                            existingRouteItem.Data.SamplePointId != null  ))
                    {
                        return false;
                    }
                    continue;
                }

                // A whole-site entry is refused when any member, whatever its level, belongs to
                // that site.
                if (existingRouteItem.Data.TopLevelGroupId == newRouteItem.Data.TopLevelGroupId)
                {
                    return false;
                }
            }
            // True only when no member conflicted.
            return true;
        }

        /// <summary>
        /// Executes the new.
        /// </summary>
        private void CreateNewRoute()
        {
            // All checkboxes are cleared first. Each change fires Route_PropertyChanged, but with
            // nothing checked CurrentRoute is left as it is.
            foreach (var item in SamplingRouteList)
            {
                item.SelectedForUpl = false;
            }
            // Assigning the blank route runs the setter, so an outgoing route with unsaved edits
            // is offered for saving first.
            CurrentRoute = new SamplingRouteModel() { Route = new SamplingRoute() }; 
            CurrentRouteMembers = new ObservableCollection<RouteItemModel>();
            RouteName = string.Empty;
            // Adding to the list subscribes the route through the CollectionChanged handler from
            // GetRoutes, so checking it below is noticed.
            SamplingRouteList.Add(CurrentRoute);
            // Checking the new route runs UpdateCurrentRoute. It is the only checked route, so the
            // setter runs again with it, and OnRouteSelectionChanged skips it because its Id is 0.
            CurrentRoute.SelectedForUpl = true;
            CurrentRouteMembers.Clear();
            FirstSelectedRouteMember = null;
            // The edit flags are set last, after the route is in place. IsNew later lets
            // ExecuteCancel remove the route.
            IsNew = true;
            IsDirty = true;
            IsEditingEnabled = true;
            // Puts keyboard focus on the name field so the user can type the route name right
            // away.
            SetFocus(true);
        }

        /// <summary>
        /// Copies the collection.
        /// </summary>
        /// <param name="source">The source.</param>
        /// <returns></returns>
        private RouteItemModel[] CopyCollection(ObservableCollection<object> source)
        {
            // A snapshot array lets callers remove or move the selected items while iterating.
            // Storing into RouteItemModel[] through array covariance means any element of another
            // type throws.
            RouteItemModel[] title = new RouteItemModel[source.Count];
            source.CopyTo(title, 0);
            return title;
        }
        /// <summary>
        /// Removes the items from route.
        /// </summary>
        /// <param name="p">The p.</param>
        public void RemoveItemsFromRoute(object p)
        {
            // The parameter must be an ObservableCollection<object>; any other type becomes null
            // through the as cast.
            var itemsToRemove = CopyCollection(p as ObservableCollection<object>);
            foreach (RouteItemModel i in itemsToRemove)
            {
                // The remaining members keep their relative order. The stored Order values are
                // renumbered on save.
                CurrentRouteMembers.Remove(i);
            }
            IsDirty = true;
            SaveCommand.RaiseCanExecuteChanged();
            AddFocussedSamplePointItemsCommand.RaiseCanExecuteChanged();
        }
        /// <summary>
        /// Moves up selected items.
        /// </summary>
        /// <param name="itemsToMove">The items to move.</param>
        private void MoveUpSelectedItems(object itemsToMove)
        {
            // Items move in selection order, starting one slot above the first selected item, with
            // the index clamped to 0. [A, B, C, D] with [C, D] selected: idx is 1, C moves to 1,
            // then D to 2, giving [A, C, D, B].
            RouteItemModel[] arrItemsToMove = CopyCollection(itemsToMove as ObservableCollection<object>);
            int idx = CurrentRouteMembers.IndexOf(arrItemsToMove[0]) - 1;
            if (idx < 0)
            {
                idx = 0;
            }
            foreach (RouteItemModel i in arrItemsToMove)
            {
                CurrentRouteMembers.Move(CurrentRouteMembers.IndexOf(i), idx++);
            }
            SaveResultMessage = string.Empty;
            IsDirty = true;
            SaveCommand.RaiseCanExecuteChanged();
        }
        /// <summary>
        /// Moves down selected items.
        /// </summary>
        /// <param name="itemsToMove">The items to move.</param>
        private void MoveDownSelectedItems(object itemsToMove)
        {
            RouteItemModel[] arrItemsToMove = CopyCollection(itemsToMove as ObservableCollection<object>);
            // The target is one slot below the last selected item, clamped to the last index, and
            // every item moves to that same index. [A, B, C, D] with [A, B] selected: idx is 2, A
            // moves to 2 giving [B, C, A, D], then B moves to 2 giving [C, A, B, D].
            int idx = CurrentRouteMembers.IndexOf(arrItemsToMove[arrItemsToMove.Length - 1]) + 1;
            if (idx >= CurrentRouteMembers.Count)
            {
                idx = CurrentRouteMembers.Count - 1;
            }
            foreach (RouteItemModel i in arrItemsToMove)
            {
                CurrentRouteMembers.Move(CurrentRouteMembers.IndexOf(i), idx);
            }
            SaveResultMessage = string.Empty;
            IsDirty = true;
            SaveCommand.RaiseCanExecuteChanged();
        }
        /// <summary>
        /// Executes the edit.
        /// </summary>
        private void EditExistingRoute()
        {
            // Editing starts only with a current route. The route itself is not changed until the
            // user edits it.
            if (CurrentRoute == null)
            {
                return;
            }

            IsEditingEnabled = true;
            SetFocus(true);
        }

        /// <summary>
        /// Used to control IsNameFocused
        /// Presumes the caller that has called it is on the UI thread
        /// </summary>
        /// <param name="focused">if set to <c>true</c> the name will be focused</param>
        private void SetFocus(bool focused)
        {
            // The property is first set to the opposite value and then, after two Background
            // dispatcher passes, to the target. The view thus sees a change even when the value
            // already matched. The explicit raises cover the case where Set found no change.
            IsNameFocused = !focused;
            RaisePropertyChanged("IsNameFocused");

            // Background priority runs after pending layout and render work, and the nested call
            // waits one more such pass before setting the final value.
            Application.Current.Dispatcher.InvokeAsync(
                () =>
                    Application.Current.Dispatcher.InvokeAsync(
                        () =>
                        {
                            IsNameFocused = focused;
                            RaisePropertyChanged("IsNameFocused");
                        }, DispatcherPriority.Background),
                        DispatcherPriority.Background);
        }

        /// <summary>
        /// Synchronizes the sampling routes.
        /// </summary>
        /// <param name="da">The da.</param>
        /// <param name="SyncfromOffline">Gets or sets the sync from offline.</param>
        public void SyncRoute(DataActivity da, bool SyncfromOffline = false)
        {
            // Only route activities newer than LastSyncTime are applied, and only those by another
            // user unless replaying offline changes.
            if ((CurrentUser != da.User || SyncfromOffline) && da.TargetType == ObjectType.Route && LastSyncTime < da.Timestamp)
            {
                // The route open in the editor is matched by Id to decide whether an unsaved edit
                // must be protected.
                bool isCurrentEdited = CurrentRoute?.Route.Id == da.TargetId;

                switch (da.ActivityTipe)
                {
                    case DataActivityType.Create:
                        // A created route is deserialised from the activity's JSON and appended.
                        // The list's CollectionChanged handler subscribes it.
                        SamplingRoute newRoute = JsonConvert.DeserializeObject<SamplingRoute>(da.TargetItem);
                        SamplingRouteList.Add(new SamplingRouteModel(newRoute));
                        break;
                    case DataActivityType.Delete:
                        // Without unsaved edits, the route is removed. If it was current, the
                        // first remaining route takes its place, or null when the list is empty.
                        if (!IsDirty)
                        {
                            SamplingRouteModel remRoute = SamplingRouteList.FirstOrDefault(x => x.Route.Id == da.TargetId);
                            if (remRoute != null)
                            {
                                SamplingRouteList.Remove(remRoute);
                                if (isCurrentEdited)
                                {
                                    CurrentRoute = SamplingRouteList.FirstOrDefault();
                                }
                            }
                        }
                        else if (!isCurrentEdited)
                        {
                            SamplingRouteModel remRoute = SamplingRouteList.FirstOrDefault(x => x.Route.Id == da.TargetId);
                            if (remRoute != null)
                            {
                                SamplingRouteList.Remove(remRoute);
                            }
                        }
                        break;
                    case DataActivityType.Update:
                        // Only update if no edit in progress or item is not currently edited
                        if (!isCurrentEdited || !IsDirty)
                        {
                            // A route not in the list gives IndexOf(null) = -1, so the update is
                            // skipped.
                            SamplingRouteModel upRouteModel = SamplingRouteList.FirstOrDefault(x => x.Route.Id == da.TargetId);
                            int idx = SamplingRouteList.IndexOf(upRouteModel);
                            if (idx >= 0)
                            {
                                SamplingRoute upRoute = JsonConvert.DeserializeObject<SamplingRoute>(da.TargetItem);
                                // The indexer replacement puts a new model in the list. A Replace
                                // notification subscribes it to PropertyChanged.
                                SamplingRouteList[idx] = new SamplingRouteModel(upRoute);
                            }
                        }
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Deletes the selected routes.
        /// </summary>
        private async Task DeleteSelectedRoutes()
        {
            // Deletion acts on every checked route, not only on CurrentRoute.
            List<SamplingRouteModel> selectedSamplingRoutes = SamplingRouteList.Where(route => route.SelectedForUpl).ToList();
            if (selectedSamplingRoutes.Count > 0)
            {
                var vm = (MainWindowViewModel)App.ServiceProvider.GetService(typeof(MainWindowViewModel));
                // The main window is disabled during the prompt and the deletes, and enabled again
                // whatever the answer.
                vm.WindowEnabled = false;
                if (confirmPrompt.Prompt(Resources.DeleteSelectedRoutesMessage) == PromptResults.Yes)
                {
                    foreach (SamplingRouteModel route in selectedSamplingRoutes)
                    {
                        // Each route is deleted on the service and then removed locally, one at a
                        // time in list order.
                        await gam.DeleteRouteAsync(route.Route.Id);
                        SamplingRouteList.Remove(route);
                    }
                    if (SamplingRouteList.Count > 0)
                    {
                        // The first remaining route becomes current and is checked, and checking
                        // it also fires UpdateCurrentRoute.
                        CurrentRoute = SamplingRouteList[0];
                        CurrentRoute.SelectedForUpl = true;
                    }
                    else
                    {
                        CurrentRoute = null;
                    }

                    if (CurrentRoute == null)
                    {
                        // With no routes left, the name and member bindings are cleared.
                        RouteName = null;
                        CurrentRouteMembers = null;
                    }
                    Messenger.Default.Send("", MessengerTokens.CheckUnsaved);
                }
                vm.WindowEnabled = true;
            }
        }

        /// <summary>
        /// Handles the save result.
        /// </summary>
        /// <param name="savedRoute">The saved route.</param>
        private void HandleSaveResult(SaveChangesResult<SamplingRoute> savedRoute)
        {
            // Only a successful save adds the route and leaves editing mode. A failure keeps the
            // edits and editing open.
            if (savedRoute.Result == SaveResult.SavedOK)
            {
                // patch - instead of full reload of all routes - merged with success result of save operation
                if (samplingRouteList.FindBySamplingRoute(savedRoute.SavedObject) == null)
                {
                    SamplingRouteList.Add(savedRoute.SavedObject);
                }
                // Clearing IsDirty sends CheckUnsaved because the value changes here.
                IsDirty = false;
                IsEditingEnabled = false;
                if (IsNew)
                {
                    IsNew = false;
                }
            }
            // The message is shown for both results, whether it is the success text or the
            // service's failure message.
            SaveResultMessage = savedRoute.ResultMessage;
            SaveCommand.RaiseCanExecuteChanged();
        }
        /// <summary>
        /// Determines whether this instance can save.
        /// </summary>
        /// <returns>
        ///   <c>true</c> if this instance can save; otherwise, <c>false</c>.
        /// </returns>
        private bool CanSave()
        {
            // All four must hold. For example, a dirty route named "" or with no members cannot be
            // saved.
            return IsDirty
                 && !String.IsNullOrEmpty(RouteName)
                 && CurrentRouteMembers != null
                 && CurrentRouteMembers.Any();
        }

        /// <summary>
        /// Executes the save.
        /// </summary>
        public async Task<bool> ExecuteSave()
        {
            // Online only: other users' route activities since LastSyncTime are applied first,
            // then the sync time moves forward. Offline, the save goes ahead without this step.
            if (!gam.OfflineMode)
            {
                List<DataActivity> List = await gam.GetDataActivityAsync(LastSyncTime, null, ObjectType.Route);
                foreach (DataActivity da in List)
                {
                    if (da.User != CurrentUser)
                    {
                        SyncRoute(da);
                    }
                }
                LastSyncTime = DateTime.Now;
            }
            // Chooses the previous route and its buffered members when SavePreviousRouteItemData
            // asked for it. With ConfigureAwait(false), the rest may run off the UI thread.
            RequestResult result = await UpdateRoute(_usePreviousRoute ? _previousRoute : CurrentRoute, _usePreviousRoute ? routeMemberItems : CurrentRouteMembers).ConfigureAwait(false);
            // A positive Value counts as success, for example the id of a newly created route.
            bool savedOk = result.Value > 0;
            Application.Current?.Dispatcher.Invoke(() =>
            {
                //this is the only location where the editor communicates with the other tab, for project specification
                // observers, after the project has been saved/modified, the new instance of type sampling route is required
                // because the wrapper-model looses relevant information
                // since it is intended to be a persist effect, sactly at this location the Value is primarily introduced
                Messenger.Default.Send(new SaveChangesResult<SamplingRoute>(CurrentRoute.Route, result.Value, savedOk ? SaveResult.SavedOK : SaveResult.SaveFailed) { ResultMessage = result.Value > 0 ? "Saved successfully" : result.Message });
                Messenger.Default.Send("", MessengerTokens.CheckUnsaved);
                // Editing mode ends whatever the result. HandleSaveResult gets the same result
                // through the message sent above.
                IsEditingEnabled = false;
            });
            return savedOk;
        }

        /// <summary>
        /// Updates the route.
        /// </summary>
        /// <param name="model">The model.</param>
        private async Task<RequestResult> UpdateRoute(SamplingRouteModel model, ObservableCollection<RouteItemModel> routeItemModel)
        {
            // The route's item list is rebuilt from the models' Data in on-screen order, replacing
            // the old List.
            ObservableCollection<RouteItem> list = new ObservableCollection<RouteItem>();
            foreach (RouteItemModel i in routeItemModel)
            {
                list.Add(i.Data);
            }

            model.Route.List = list;
            RequestResult reqResult;
            // Routes are renumbered 1..n in list order before they are sent, so the saved order
            // follows the on-screen order, also where items were inserted in the middle.
            int order = 1;
            foreach (RouteItem item in model.Route.List)
            {
                item.Order = order++;
            }

            // A route with Id 0 has never been stored. It is created, and the returned Value is
            // kept as its Id.
            if (model.Route.Id == 0)
            {
                reqResult = await gam.CreateRouteAsync(model.Route).ConfigureAwait(false);
                model.Route.Id = reqResult.Value;
            }
            else
            {
                reqResult = await gam.UpdateRouteAsync(model.Route).ConfigureAwait(false);
            }
            // The previous-route flag is reset after either call, so the next save targets
            // CurrentRoute again.
            _usePreviousRoute = false;
            return reqResult;
        }

        /// <summary>
        /// Revert changes on the CurrentRoute.
        /// </summary>
        private async Task ExecuteCancel()
        {
            // IsDirty is cleared before CurrentRoute is set to null, so the setter's save check
            // finds nothing to offer.
            IsEditingEnabled = false;
            IsDirty = false;
            if (IsNew)
            {
                // A never-saved route is dropped from the list and the editor is emptied.
                // OnRouteSelectionChanged then returns at once for the null route.
                SamplingRouteList.Remove(CurrentRoute);
                CurrentRoute = null;
                RouteName = null;
                CurrentRouteMembers?.Clear();
                await OnRouteSelectionChanged();
                IsNew = false;
            }
            CancelCommand.RaiseCanExecuteChanged();
            SaveCommand.RaiseCanExecuteChanged();
            EditCommand.RaiseCanExecuteChanged();
            // Reloading from the service discards any unsaved changes to an existing route.
            await GetRoutes();
            if (CurrentRoute != null)
            {
                // The current route is bound again to the fresh model with the same Id, or to null
                // if it is gone. The setter then sends RouteSelectionChanged, which reloads its
                // members.
                CurrentRoute = SamplingRouteList?.FirstOrDefault(r => r.Route != null && r.Route?.Id == CurrentRoute.Route?.Id);
            }
            Messenger.Default.Send("", MessengerTokens.CheckUnsaved);

        }

        /// <summary>
        /// Uploads the sample point group.
        /// </summary>
        private async void UploadSamplePointGroup(Window window)
        {
            bool Skip = false; ;
            var vm = (MainWindowViewModel)App.ServiceProvider.GetService(typeof(MainWindowViewModel));
            // Nothing happens unless the main window view model exists and
            // CheckUnsavedDataAndSaveIt returns true.
            if (vm != null && vm.CheckUnsavedDataAndSaveIt())
            {
                string GPSLocationType = vm.TopLevelGroups.Config.UserSettings.GPSLocation;
                // "All" maps to All, "Off" to Off, and any other value to Manual.
                GPSLocation gpsLocation = GPSLocationType == "All" ? GPSLocation.All : GPSLocationType == "Off" ? GPSLocation.Off : GPSLocation.Manual;
                // Off always asks the user before uploading. All never asks.
                if (gpsLocation == GPSLocation.Off)
                {
                    Skip = true;
                }
                else if (gpsLocation == GPSLocation.Manual)
                {
                    var service = vm.Service;
                    if (service != null && service.ConnectedInstruments.Any())
                    {
                        // In Manual mode the prompt is skipped only when the instrument
                        // configuration has the GNSS-installed key and GNSS-enabled is true.
                        // Without the installed key, Skip stays false and no prompt appears.
                        if (vm.InstrumentConfiguration != null && vm.InstrumentConfiguration.ContainsKey(Instruments.Communications.Data.ConfigurationId.GNSSInstalled))
                            {
                                vm.InstrumentConfiguration.TryGetValue(Instruments.Communications.Data.ConfigurationId.GNSSEnabled, out var value);
                                if (value != null && (bool)value.Value)
                                {
                                    Skip = false;
                                }
                                else
                                {
                                    Skip = true;
                                }
                            }
                    }
                    else{
                        // Without connected instruments, Manual mode also asks.
                        Skip = true;
                    }
                }
                // Cancelled by default, so without a prompt only !Skip lets the upload go ahead.
                PromptResults result = PromptResults.Cancelled;
                if (Skip)
                {
                   result = confirmPrompt.Prompt(Resources.UploadSPGpsLocationMessage);
                }
                if (result == PromptResults.Yes || !Skip)
                {
                    List<string> kwargs = new List<string>();
                    List<SamplingRouteModel> routesList = new List<SamplingRouteModel>();
                    foreach (SamplingRouteModel route in SamplingRouteList)
                    {
                        if (route.SelectedForUpl)
                        {
                            // Each selected route is fetched again with its members, and only
                            // routes that have members are uploaded, as fetched. Empty ones are
                            // named to the user, who may continue with the rest.
                            var loaded = (await gam.GetRoutesAsync(route.Route.Id, true).ConfigureAwait(false)).FirstOrDefault(x => x.List.Any());
                            if (loaded != null)
                            {
                                routesList.Add(new SamplingRouteModel(loaded));
                            }
                            else
                            {
                                kwargs.Add(route.Name);
                            }
                        }
                    }

                    // When no checked route has members, the upload stops with an error.
                    if (!routesList.Any())
                    {
                        MessageBox.Show(Resources.AllRoutesIncorrectMessage, Resources.InvalidDataHeader, MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK);
                        return;
                    }

                    if (kwargs.Any())
                    {
                        // Names of empty routes are joined with commas. Answering No cancels the
                        // whole upload, and Yes uploads the rest.
                        var message = string.Join(", ", kwargs);
                        if (MessageBox.Show(string.Format(Resources.IncorrectRoutesMessage,message), Resources.InvalidDataHeader, MessageBoxButton.YesNo, MessageBoxImage.Exclamation, MessageBoxResult.Yes) == MessageBoxResult.No)
                        {
                            return;
                        }
                    }
                    // The freshly fetched copies are uploaded, not the models in
                    // SamplingRouteList, with the warning flag set by SetProWarning.
                    await connectedInstrumentsService.UploadRoutesAsync(window, routesList,showwarning).ConfigureAwait(false);
                }

            }
        }
    }

}
