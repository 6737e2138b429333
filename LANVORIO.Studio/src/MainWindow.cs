/*
 * Connects the elements declared in MainWindow's markup to this class. Connect receives a numeric
 * connection ID with the element object, converts the object with As<T> to the type that case
 * expects, keeps it in a field when later code needs to address it, and subscribes the window's
 * event handlers. The IDs cover the home screen, title bar, viewport overlays, floating toolbar,
 * sidebar tabs, outliner and main menu. Many controls share one handler, and many actions are
 * wired from two or three places, so those handlers receive senders of differing types. Every call
 * ends by setting _contentLoaded.
 */
using System.IO;
using Windows.ApplicationModel.DataTransfer;
using System.Numerics;
using LANVORIO.Collab;
using LANVORIO.Core;
using LANVORIO.Formats;
using LANVORIO.Export;
using LANVORIO.Render;
using ImGuiNET;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.Windows.AppLifecycle;
using WinRT;
using WinRT.Interop;
using Windows.Foundation;
using Windows.Storage.Pickers;
using Windows.UI;
using Microsoft.UI.Text;

namespace LANVORIO.Studio;

public sealed partial class MainWindow : Window, IComponentConnector
{
    /// <summary>
    /// Each call handles one element: the markup loader passes its connection ID and the object,
    /// and the switch picks the field and the handlers it gets. The ID number is the only link
    /// between a markup element and its case. Renumbering on one side but not the other attaches
    /// handlers to the wrong control, or makes As&lt;T&gt; meet an object of another type.
    /// Subscriptions use +=, so connecting the same object twice under one ID adds the handler
    /// twice, and it then runs twice per event.
    /// </summary>
    public void Connect(int connectionId, object target)
    {
        // Stacked case labels, such as 191–192 or 802–810, give several elements one shared
        // subscription. Elements in those groups are never stored, so later code can reach them
        // only as an event's sender.
        switch (connectionId)
        {
            case 2:
                Root = target.As<Grid>();
                // DragOver and Drop are routed events, so a drag over any descendant bubbles up to
                // Root unless a handler nearer the pointer marks it handled. That makes Root the
                // catch-all drop target for the window. WinUI raises Drop only where a DragOver
                // handler has set an accepted operation, so OnRootDragOver decides which drops
                // OnRootDrop ever receives.
                Root.DragOver += OnRootDragOver;
                Root.Drop += OnRootDrop;
                break;
            case 3:
                TitleBarArea = target.As<Grid>();
                break;
            case 4:
                FxHoverLayer = target.As<Canvas>();
                break;
            case 5:
                HomeScreen = target.As<Grid>();
                // SizeChanged is raised whenever the grid's actual size changes, and that includes
                // the first layout, when the size goes from zero to its initial value.
                // OnHomeSizeChanged therefore runs once before any resize by the user.
                HomeScreen.SizeChanged += OnHomeSizeChanged;
                break;
            case 6:
                HomeCard = target.As<Border>();
                break;
            case 7:
                HomeLeftScroll = target.As<ScrollViewer>();
                // As with HomeScreen, this SizeChanged arrives on the first layout and on later
                // resizes. The two handlers are raised for their own elements, and this method
                // sets no order between them.
                HomeLeftScroll.SizeChanged += OnHomeLeftScrollSize;
                break;
            case 8:
                HomeCloseButton = target.As<Button>();
                HomeCloseButton.Click += OnHomeClose;
                break;
            case 9:
                HomeRecentEmpty = target.As<StackPanel>();
                break;
            case 10:
                HomeAtStartupBox = target.As<CheckBox>();
                // Click is subscribed rather than Checked or Unchecked. A CheckBox raises Click
                // only on user action, after IsChecked has already flipped, so OnHomeAtStartup
                // reads the new state. Setting IsChecked from code to show a stored setting raises
                // no Click and does not call the handler back. Every CheckBox wired with Click in
                // this method behaves the same way.
                HomeAtStartupBox.Click += OnHomeAtStartup;
                break;
            case 11:
                // The language button, its caption and its MenuFlyout (IDs 11–13) are only stored.
                // This method adds no items to the flyout and subscribes no events on any of the
                // three.
                HomeLanguageButton = target.As<DropDownButton>();
                break;
            case 12:
                HomeLanguageText = target.As<TextBlock>();
                break;
            case 13:
                HomeLanguageMenu = target.As<MenuFlyout>();
                break;
            case 14:
                HomeRecentList = target.As<StackPanel>();
                break;
            case 15:
                HomeRecentCaption = target.As<TextBlock>();
                break;
            case 16:
                HomeLeft = target.As<Grid>();
                break;
            case 17:
                HomeAccountCard = target.As<Grid>();
                break;
            case 18:
                // The credits link is not kept in a field. OnCredits is also subscribed by the
                // menu item with ID 714, so its sender is a HyperlinkButton from here and a
                // MenuFlyoutItem from there. A cast of the sender to one of these types would fail
                // for the other, and the same holds for every handler wired from controls of
                // different types.
                target.As<HyperlinkButton>().Click += OnCredits;
                break;
            case 19:
                HomeWolvenKit = target.As<HyperlinkButton>();
                HomeWolvenKit.Click += OnWolvenKitSite;
                break;
            case 20:
                HomeArchiveXl = target.As<HyperlinkButton>();
                HomeArchiveXl.Click += OnArchiveXlSite;
                break;
            case 21:
                HomeSignedOut = target.As<StackPanel>();
                break;
            case 22:
                HomeSigningIn = target.As<StackPanel>();
                break;
            case 23:
                HomeSignedIn = target.As<StackPanel>();
                break;
            case 24:
                HomeAccountError = target.As<TextBlock>();
                break;
            case 25:
                // The manage and sign-out links are subscribed without fields, so no named member
                // of this class can reach them afterwards; they appear only as the sender of their
                // own clicks.
                target.As<HyperlinkButton>().Click += OnAccountManage;
                break;
            case 26:
                target.As<HyperlinkButton>().Click += OnAccountSignOut;
                break;
            case 27:
                HomeAccountName = target.As<TextBlock>();
                break;
            case 28:
                HomeAccountDetail = target.As<TextBlock>();
                break;
            case 29:
                HomeAccountInitial = target.As<TextBlock>();
                break;
            case 30:
                target.As<Button>().Click += OnAccountCancel;
                break;
            case 31:
                HomeSignInButton = target.As<Button>();
                // Unlike the cancel button under ID 30, the sign-in button is kept in a field as
                // well as subscribed, so code can address it directly; cancel is reachable only as
                // a sender.
                HomeSignInButton.Click += OnAccountSignIn;
                break;
            case 32:
                // OnOpen77Site is subscribed from three buttons, IDs 32, 610 and 695. Only the
                // title-bar one (ID 695) is kept in a field, as Open77Button, but all three are
                // Buttons, so the handler's sender type is the same for every source.
                target.As<Button>().Click += OnOpen77Site;
                break;
            case 33:
                HomeAccountBadge = target.As<Border>();
                break;
            case 34:
                HomeAccountBadgeText = target.As<TextBlock>();
                break;
            case 35:
                HomeNewButton = target.As<Button>();
                HomeNewButton.Click += OnHomeNew;
                break;
            case 36:
                HomeOpenButton = target.As<Button>();
                HomeOpenButton.Click += OnHomeOpen;
                break;
            case 37:
                HomeLoadingPanel = target.As<StackPanel>();
                break;
            case 38:
                HomeGamePanel = target.As<StackPanel>();
                break;
            case 39:
                // The notice's two links are wired without fields (IDs 40 and 41). OnOpenLogs is
                // also subscribed by the menu item with ID 712, while OnCrashNoticeDismiss has no
                // other source in this method.
                HomeCrashNotice = target.As<Border>();
                break;
            case 40:
                target.As<HyperlinkButton>().Click += OnOpenLogs;
                break;
            case 41:
                target.As<HyperlinkButton>().Click += OnCrashNoticeDismiss;
                break;
            case 42:
                HomeGameText = target.As<TextBlock>();
                break;
            case 43:
                // OnBrowseGame has four sources: Buttons under IDs 43, 106 and 612, and the
                // MenuFlyoutItem under ID 829. None of them is stored, so the handler gets no
                // field telling it which screen it was called from.
                target.As<Button>().Click += OnBrowseGame;
                break;
            case 44:
                HomeDetectedButton = target.As<Button>();
                // OnUseDetectedGame is also subscribed by DetectedGameButton (ID 613) on the
                // viewport welcome card. The two buttons live in separate fields, so text or
                // visibility set on one is not mirrored to the other by anything in this method.
                HomeDetectedButton.Click += OnUseDetectedGame;
                break;
            case 45:
                HomeLoadingText = target.As<TextBlock>();
                break;
            case 46:
                HomeBuildText = target.As<TextBlock>();
                break;
            case 47:
                FxHoverCard = target.As<Border>();
                break;
            case 48:
                FxHoverName = target.As<TextBlock>();
                break;
            case 49:
                FxHoverInfo = target.As<TextBlock>();
                break;
            case 50:
                // FxHoverPanel is a second SwapChainPanel beside Viewport (ID 688). A
                // SwapChainPanel displays only the swap chain attached to that panel, so any hover
                // preview drawn here uses a surface separate from the main viewport. This method
                // subscribes no events on either panel.
                FxHoverPanel = target.As<SwapChainPanel>();
                break;
            case 51:
                FxHoverNote = target.As<TextBlock>();
                break;
            case 52:
                CameraText = target.As<TextBlock>();
                break;
            case 53:
                SceneText = target.As<TextBlock>();
                break;
            case 54:
                FpsText = target.As<TextBlock>();
                break;
            case 55:
                StatusIcon = target.As<FontIcon>();
                break;
            case 56:
                StatusText = target.As<TextBlock>();
                break;
            case 57:
                DismissError = target.As<HyperlinkButton>();
                DismissError.Click += OnDismissError;
                break;
            case 58:
                // SidebarColumn keeps the ColumnDefinition itself, so code can set the sidebar's
                // width directly. SidebarSizer (ID 60) is stored too, but it gets no event here.
                SidebarColumn = target.As<ColumnDefinition>();
                break;
            case 59:
                ViewportArea = target.As<Grid>();
                break;
            case 60:
                SidebarSizer = target.As<SizerGrid>();
                break;
            case 61:
                Sidebar = target.As<Grid>();
                break;
            case 62:
                // As with SidebarColumn, the RowDefinition is held so the outliner's height can be
                // set directly. OutlinerSizer (ID 64) is stored without events.
                OutlinerRowDef = target.As<RowDefinition>();
                break;
            case 63:
                OutlinerPane = target.As<Grid>();
                break;
            case 64:
                OutlinerSizer = target.As<SizerGrid>();
                break;
            case 65:
                InspectorPanel = target.As<ScrollViewer>();
                break;
            case 66:
                AddPanel = target.As<Grid>();
                break;
            case 67:
                WorldPanel = target.As<ScrollViewer>();
                break;
            case 68:
                ProjectPanel = target.As<ScrollViewer>();
                break;
            case 69:
                LivePanel = target.As<ScrollViewer>();
                break;
            case 70:
                LivePeopleSection = target.As<PanelSection>();
                break;
            case 71:
                LiveChatSection = target.As<PanelSection>();
                break;
            case 72:
                LiveSettingsSection = target.As<PanelSection>();
                break;
            case 73:
                LiveSaveSection = target.As<PanelSection>();
                break;
            case 74:
                // OnSaveToCloud is also subscribed by the menu item with ID 821, so it receives a
                // Button from this panel and a MenuFlyoutItem from the menu.
                target.As<Button>().Click += OnSaveToCloud;
                break;
            case 75:
                // OnSaveProjectAs has three sources: this live-session button, the project-panel
                // button with ID 120 and the menu item with ID 820. Only the menu item differs in
                // type.
                target.As<Button>().Click += OnSaveProjectAs;
                break;
            case 76:
                LiveCloseButton = target.As<Button>();
                LiveCloseButton.Click += OnCloseSession;
                break;
            case 77:
                LiveSaveCloudText = target.As<TextBlock>();
                break;
            case 78:
                LiveLockedSwitch = target.As<ToggleSwitch>();
                // ToggleSwitch.Toggled is raised whenever IsOn changes, whether by the user or by
                // code. Setting LiveLockedSwitch.IsOn to show the session's current state
                // therefore runs OnLiveLocked, unlike the CheckBox Click pattern used elsewhere in
                // this method. NightSwitch (ID 127) and MaterialsSwitch (ID 664) behave the same
                // way.
                LiveLockedSwitch.Toggled += OnLiveLocked;
                break;
            case 79:
                LiveDefaultRoleBox = target.As<ComboBox>();
                // ComboBox.SelectionChanged also fires when code changes SelectedIndex or
                // SelectedItem, and when the selection is cleared, in which case AddedItems is
                // empty. Filling LiveDefaultRoleBox from session state calls OnLiveDefaultRole
                // whenever the selection actually moves.
                LiveDefaultRoleBox.SelectionChanged += OnLiveDefaultRole;
                break;
            case 80:
                LiveMaxBox = target.As<NumberBox>();
                // NumberBox raises ValueChanged when typed text is committed, which happens on
                // Enter or when focus leaves. It also fires whenever code assigns Value. The args
                // carry OldValue and NewValue, and a box the user empties reports NaN as its
                // value. So OnLiveMaxParticipants can receive NaN as well as any number the box
                // allows. These rules hold for every NumberBox ValueChanged subscription below.
                LiveMaxBox.ValueChanged += OnLiveMaxParticipants;
                break;
            case 81:
                target.As<Button>().Click += OnLivePassword;
                break;
            case 82:
                target.As<Button>().Click += OnLiveBans;
                break;
            case 83:
                LiveChatScroll = target.As<ScrollViewer>();
                break;
            case 84:
                LiveChatEmpty = target.As<TextBlock>();
                break;
            case 85:
                LiveChatBox = target.As<TextBox>();
                // KeyDown on the box and Click on the send button (ID 86) are two separate routes
                // into the chat. This method does not link the two handlers.
                LiveChatBox.KeyDown += OnLiveChatKey;
                break;
            case 86:
                target.As<Button>().Click += OnLiveChatSend;
                break;
            case 87:
                LiveChatList = target.As<StackPanel>();
                break;
            case 88:
                LivePeople = target.As<StackPanel>();
                break;
            case 89:
                LiveSubtitle = target.As<TextBlock>();
                break;
            case 90:
                LiveIdle = target.As<StackPanel>();
                break;
            case 91:
                LiveActive = target.As<StackPanel>();
                break;
            case 92:
                LiveRoleText = target.As<TextBlock>();
                break;
            case 93:
                LiveCodeButton = target.As<Button>();
                // OnCopyInvitation runs from this Button and from CopyInvitationMenu (ID 722).
                // Both are stored, so code that enables or relabels the invitation action has two
                // fields to update.
                LiveCodeButton.Click += OnCopyInvitation;
                break;
            case 94:
                LiveLeaveButton = target.As<Button>();
                // OnLeaveSession likewise has a Button source here and a MenuFlyoutItem source,
                // LeaveSessionMenu (ID 723). Both are kept in fields.
                LiveLeaveButton.Click += OnLeaveSession;
                break;
            case 95:
                LiveCodeText = target.As<TextBlock>();
                break;
            case 96:
                // OnJoinSharedWorld is subscribed from this HyperlinkButton and from the menu item
                // with ID 717. Neither is stored.
                target.As<HyperlinkButton>().Click += OnJoinSharedWorld;
                break;
            case 97:
                LiveAccountHint = target.As<TextBlock>();
                break;
            case 98:
                // The share, cloud-open, start and join buttons (IDs 98–101) each have a menu-item
                // twin, IDs 716, 718, 719 and 720. OnOpenFromCloud has a third source, the menu
                // item with ID 822.
                target.As<Button>().Click += OnShareWorld;
                break;
            case 99:
                target.As<Button>().Click += OnOpenFromCloud;
                break;
            case 100:
                target.As<Button>().Click += OnStartSession;
                break;
            case 101:
                target.As<Button>().Click += OnJoinSession;
                break;
            case 102:
                LiveStateDot = target.As<Ellipse>();
                break;
            case 103:
                LiveTitle = target.As<TextBlock>();
                break;
            case 104:
                GamePathText = target.As<TextBlock>();
                break;
            case 105:
                GameIndexText = target.As<TextBlock>();
                break;
            case 106:
                target.As<Button>().Click += OnBrowseGame;
                break;
            case 107:
                // The recover and export buttons (IDs 107–111) and InstallButton have menu twins
                // under IDs 823–828, subscribed to the same handlers. In this group only
                // InstallButton and OpenExportButton are kept in fields, so they are the only two
                // that code can address by name later.
                target.As<Button>().Click += OnRecover;
                break;
            case 108:
                target.As<Button>().Click += OnExport;
                break;
            case 109:
                target.As<Button>().Click += OnExportOpen77;
                break;
            case 110:
                target.As<Button>().Click += OnExportWorldBuilder;
                break;
            case 111:
                target.As<Button>().Click += OnRemoveMod;
                break;
            case 112:
                InstallButton = target.As<Button>();
                InstallButton.Click += OnInstall;
                break;
            case 113:
                OpenExportButton = target.As<Button>();
                OpenExportButton.Click += OnOpenExportFolder;
                break;
            case 114:
                // RecentList is one of four recent-project hosts stored here; the others are
                // HomeRecentList, WelcomeRecentList and the RecentMenu sub-item. This method fills
                // none of them.
                RecentList = target.As<StackPanel>();
                break;
            case 115:
                RecentEmpty = target.As<TextBlock>();
                break;
            case 116:
                ProjectNameBox = target.As<TextBox>();
                // The name box has two routes into one edit. KeyDown lets OnProjectNameKey react
                // to individual keys, and LostFocus runs OnProjectNameCommit when focus leaves. If
                // the key handler moves focus away, both handlers can run for the same edit, so
                // the commit may be reached when nothing new was typed. The same pairing is used
                // for InspectorNameBox, ProjectTitleBox and the outliner rename box.
                ProjectNameBox.KeyDown += OnProjectNameKey;
                ProjectNameBox.LostFocus += OnProjectNameCommit;
                break;
            case 117:
                ProjectPathText = target.As<TextBlock>();
                break;
            case 118:
                ProjectChanges = target.As<TextBlock>();
                break;
            case 119:
                // The save, save-as, open and new project buttons (IDs 119–122) have menu twins
                // under IDs 819, 820, 817 and 816. None of the eight is stored.
                target.As<Button>().Click += OnSaveProject;
                break;
            case 120:
                target.As<Button>().Click += OnSaveProjectAs;
                break;
            case 121:
                target.As<Button>().Click += OnOpenProject;
                break;
            case 122:
                target.As<Button>().Click += OnNewProject;
                break;
            case 123:
                StreamProgress = target.As<ProgressBar>();
                break;
            case 124:
                StreamDetails = target.As<TextBlock>();
                break;
            case 125:
                IssuesExpander = target.As<Expander>();
                // Expanding is raised as the expander begins to open, before its content shows.
                // Whatever OnIssuesExpanding writes into IssuesText (ID 126) is therefore in place
                // when the content appears.
                IssuesExpander.Expanding += OnIssuesExpanding;
                break;
            case 126:
                IssuesText = target.As<TextBlock>();
                break;
            case 127:
                NightSwitch = target.As<ToggleSwitch>();
                // OnNightSwitch runs for code changes to IsOn as well as user flips. NightMenu (ID
                // 729) is a separate ToggleMenuFlyoutItem with its own handler, OnNightMenu. If
                // that handler sets NightSwitch.IsOn, OnNightSwitch runs as well. Setting
                // NightMenu.IsChecked from code raises no Click.
                NightSwitch.Toggled += OnNightSwitch;
                break;
            case 128:
                ShowCollisionBox = target.As<CheckBox>();
                ShowCollisionBox.Click += OnShowCollisionBox;
                break;
            case 129:
                ShowOccludersBox = target.As<CheckBox>();
                ShowOccludersBox.Click += OnShowOccludersBox;
                break;
            case 130:
                LayerPanelBox = target.As<ComboBox>();
                LayerPanelBox.SelectionChanged += OnLayerPanelChanged;
                break;
            case 131:
                BookmarkList = target.As<ListView>();
                // ListView raises ItemClick only while IsItemClickEnabled is true. The event
                // passes the clicked data item in ClickedItem and is independent of the list's
                // selection.
                BookmarkList.ItemClick += OnBookmarkClick;
                break;
            case 132:
                NoBookmarks = target.As<TextBlock>();
                break;
            case 135:
                // This delete button is not stored, and OnDeleteBookmark receives only the button
                // as sender. Which bookmark to remove therefore has to come from the sender or
                // from BookmarkList's state.
                target.As<Button>().Click += OnDeleteBookmark;
                break;
            case 138:
                BookmarkName = target.As<TextBox>();
                BookmarkName.KeyDown += OnBookmarkKey;
                break;
            case 139:
                target.As<Button>().Click += OnAddBookmark;
                break;
            case 140:
                target.As<Button>().Click += OnUseCameraPosition;
                break;
            case 141:
                // GoX, GoY and GoZ (IDs 142–144) get no ValueChanged handler. Typing in them
                // triggers nothing until OnGoToCoordinates reads them at click time. An emptied
                // box reads as NaN at that point.
                target.As<Button>().Click += OnGoToCoordinates;
                break;
            case 142:
                GoZ = target.As<NumberBox>();
                break;
            case 143:
                GoY = target.As<NumberBox>();
                break;
            case 144:
                GoX = target.As<NumberBox>();
                break;
            case 145:
                MapHost = target.As<Grid>();
                break;
            case 146:
                MapImage = target.As<Image>();
                break;
            case 147:
                MapOverlay = target.As<Canvas>();
                break;
            case 148:
                MapPlaceholder = target.As<TextBlock>();
                break;
            case 149:
                AddCategoryBar = target.As<Grid>();
                break;
            case 150:
                AddSearchRow = target.As<Grid>();
                break;
            case 151:
                AddGrid = target.As<AssetGrid>();
                break;
            case 152:
                ElementCatalogList = target.As<ListView>();
                // SelectionChanged and RightTapped are both attached to the ListView itself. For
                // RightTapped the sender is the list, not the item, so OnElementCatalogRightTapped
                // has to find the tapped entry from OriginalSource.
                ElementCatalogList.SelectionChanged += OnElementCatalogSelected;
                ElementCatalogList.RightTapped += OnElementCatalogRightTapped;
                break;
            case 153:
                PrefabPane = target.As<Grid>();
                break;
            case 154:
                MaterialPane = target.As<Grid>();
                break;
            case 155:
                LightsPane = target.As<ScrollViewer>();
                break;
            case 156:
                CollisionPane = target.As<ScrollViewer>();
                break;
            case 157:
                ElementArmedBar = target.As<Grid>();
                break;
            case 158:
                AddSelectionBar = target.As<StackPanel>();
                break;
            case 159:
                AddSelectionName = target.As<TextBlock>();
                break;
            case 160:
                AddSelectionDetail = target.As<TextBlock>();
                break;
            case 161:
                AddAppearanceBox = target.As<ComboBox>();
                AddAppearanceBox.SelectionChanged += OnAddAppearanceChanged;
                break;
            case 162:
                AddPlaceButtons = target.As<Grid>();
                break;
            case 163:
                CustomActions = target.As<Grid>();
                break;
            case 164:
                DecalActions = target.As<Grid>();
                break;
            case 165:
                SoundActions = target.As<Grid>();
                break;
            case 166:
                VfxActions = target.As<Grid>();
                break;
            case 167:
                RoadActions = target.As<Grid>();
                break;
            case 168:
                NewRoadButton = target.As<Button>();
                NewRoadButton.Click += OnNewRoad;
                break;
            case 169:
                ApplyRoadTypeButton = target.As<Button>();
                ApplyRoadTypeButton.Click += OnApplyRoadType;
                break;
            case 170:
                // The VFX preview button is not stored, but its icon and text are (IDs 172 and
                // 173). A handler can therefore change how the button looks without holding the
                // button itself. The sound listen button (ID 174) with SoundListenIcon and
                // SoundListenText follows the same split.
                target.As<Button>().Click += OnVfxPreview;
                break;
            case 171:
                target.As<Button>().Click += OnVfxPlaceFront;
                break;
            case 172:
                VfxPreviewIcon = target.As<FontIcon>();
                break;
            case 173:
                VfxPreviewText = target.As<TextBlock>();
                break;
            case 174:
                target.As<Button>().Click += OnSoundListen;
                break;
            case 175:
                SoundPlaceFrontButton = target.As<Button>();
                SoundPlaceFrontButton.Click += OnSoundPlaceFront;
                break;
            case 176:
                SoundMenuButton = target.As<Button>();
                SoundMenuButton.Click += OnSoundMenu;
                break;
            case 177:
                SoundListenIcon = target.As<FontIcon>();
                break;
            case 178:
                SoundListenText = target.As<TextBlock>();
                break;
            case 179:
                target.As<Button>().Click += OnDecalPlaceFront;
                break;
            case 180:
                target.As<Button>().Click += OnDecalOptions;
                break;
            case 181:
                target.As<Button>().Click += OnDecalMenu;
                break;
            case 182:
                target.As<Button>().Click += OnEditCustomMaterials;
                break;
            case 183:
                target.As<Button>().Click += OnCustomMenu;
                break;
            case 184:
                AddPlaceButton = target.As<Button>();
                AddPlaceButton.Click += OnAddPlace;
                break;
            case 185:
                AddPlaceFrontButton = target.As<Button>();
                AddPlaceFrontButton.Click += OnAddPlaceFront;
                break;
            case 186:
                ElementArmedText = target.As<TextBlock>();
                break;
            case 187:
                target.As<Button>().Click += OnStopPlacing;
                break;
            case 188:
                // OnFitCollision is also subscribed by LayerFitButton (ID 276) in the layer panel.
                // Only that second button is kept in a field.
                target.As<Button>().Click += OnFitCollision;
                break;
            case 189:
                CollisionLegend = target.As<StackPanel>();
                break;
            case 190:
                OccluderLegend = target.As<StackPanel>();
                break;
            case 191:
            case 192:
                // IDs 191 and 192 share one subscription, and IDs 193–195 share another. The layer
                // panel repeats both groups under IDs 278–282. OnAddOccluder therefore receives
                // any of four unstored buttons, and OnAddCollision any of six. Any difference in
                // what they add can come only from the sender.
                target.As<Button>().Click += OnAddOccluder;
                break;
            case 193:
            case 194:
            case 195:
                target.As<Button>().Click += OnAddCollision;
                break;
            case 196:
                LightPresetList = target.As<StackPanel>();
                break;
            case 197:
            case 198:
            case 199:
                // Three unstored buttons (IDs 197–199) share OnPlaceLight, so the sender is the
                // only thing that tells the handler which of them was pressed.
                target.As<Button>().Click += OnPlaceLight;
                break;
            case 200:
                // OnSavePrefab is also subscribed by the menu item with ID 793.
                target.As<Button>().Click += OnSavePrefab;
                break;
            case 201:
                PrefabGrid = target.As<GridView>();
                // A double tap on an item begins with a tap that can already change the selection,
                // so OnPrefabSelected may run before OnPrefabDoubleTapped for the same gesture.
                // RightTapped is attached to the whole grid; its sender is the GridView, and the
                // item under the pointer has to be found from OriginalSource.
                PrefabGrid.SelectionChanged += OnPrefabSelected;
                PrefabGrid.DoubleTapped += OnPrefabDoubleTapped;
                PrefabGrid.RightTapped += OnPrefabRightTapped;
                break;
            case 202:
                PrefabEmpty = target.As<StackPanel>();
                break;
            case 214:
                AddSearch = target.As<TextBox>();
                // TextChanged is raised asynchronously after each edit, and also when code assigns
                // Text. So OnAddSearch runs once per keystroke and once per programmatic reset of
                // the box.
                AddSearch.TextChanged += OnAddSearch;
                break;
            case 215:
                RoadFamilyFilter = target.As<ComboBox>();
                RoadFamilyFilter.SelectionChanged += OnRoadFamilyFilter;
                break;
            case 216:
                PropCategoryFilter = target.As<ComboBox>();
                PropCategoryFilter.SelectionChanged += OnPropCategory;
                break;
            case 217:
                AddLibraryButton = target.As<Button>();
                // OnOpenLibrary has three sources: AddLibraryButton here, an unstored toolbar
                // button (ID 642) and a menu item (ID 724).
                AddLibraryButton.Click += OnOpenLibrary;
                break;
            case 218:
                ImportModelButton = target.As<Button>();
                ImportModelButton.Click += OnImportModel;
                break;
            case 219:
                ImportSoundButton = target.As<Button>();
                ImportSoundButton.Click += OnImportSound;
                break;
            case 220:
                ImportDecalButton = target.As<Button>();
                ImportDecalButton.Click += OnImportDecal;
                break;
            case 221:
                AddCount = target.As<TextBlock>();
                break;
            case 222:
                DecalBank = target.As<StackPanel>();
                break;
            case 223:
                DecalBankTitle = target.As<TextBlock>();
                break;
            case 224:
                DecalBankGrid = target.As<GridView>();
                // DecalBankGrid works like PrefabGrid. The first tap of a double tap can already
                // change selection, and right taps arrive with the grid as sender.
                DecalBankGrid.SelectionChanged += OnDecalCardSelected;
                DecalBankGrid.DoubleTapped += OnDecalCardDoubleTapped;
                DecalBankGrid.RightTapped += OnDecalCardRightTapped;
                break;
            case 225:
                DecalBankEmpty = target.As<TextBlock>();
                break;
            case 232:
                AddPropsButton = target.As<ToggleButton>();
                // Twelve category ToggleButtons (IDs 232–243) share OnAddCategory. A ToggleButton
                // flips its own IsChecked before Click is raised, and nothing here links the
                // twelve. Keeping one category checked at a time, if wanted, is left to the
                // handler. Setting IsChecked on the others from there raises no further Click.
                AddPropsButton.Click += OnAddCategory;
                break;
            case 233:
                AddLightsButton = target.As<ToggleButton>();
                AddLightsButton.Click += OnAddCategory;
                break;
            case 234:
                AddDoorsButton = target.As<ToggleButton>();
                AddDoorsButton.Click += OnAddCategory;
                break;
            case 235:
                AddRoadsButton = target.As<ToggleButton>();
                AddRoadsButton.Click += OnAddCategory;
                break;
            case 236:
                AddVfxButton = target.As<ToggleButton>();
                AddVfxButton.Click += OnAddCategory;
                break;
            case 237:
                AddDecalsButton = target.As<ToggleButton>();
                AddDecalsButton.Click += OnAddCategory;
                break;
            case 238:
                AddSoundsButton = target.As<ToggleButton>();
                AddSoundsButton.Click += OnAddCategory;
                break;
            case 239:
                AddElevatorsButton = target.As<ToggleButton>();
                AddElevatorsButton.Click += OnAddCategory;
                break;
            case 240:
                AddPrefabsButton = target.As<ToggleButton>();
                AddPrefabsButton.Click += OnAddCategory;
                break;
            case 241:
                AddCustomButton = target.As<ToggleButton>();
                AddCustomButton.Click += OnAddCategory;
                break;
            case 242:
                AddCollisionButton = target.As<ToggleButton>();
                AddCollisionButton.Click += OnAddCategory;
                break;
            case 243:
                AddMaterialsButton = target.As<ToggleButton>();
                AddMaterialsButton.Click += OnAddCategory;
                break;
            case 244:
                MeshEditPanel = target.As<StackPanel>();
                break;
            case 245:
                TerrainPanel = target.As<StackPanel>();
                break;
            case 246:
                TrafficPanel = target.As<StackPanel>();
                break;
            case 247:
                InspectorEmpty = target.As<StackPanel>();
                break;
            case 248:
                InspectorContent = target.As<StackPanel>();
                break;
            case 249:
                LayerPanel = target.As<StackPanel>();
                break;
            case 250:
                InteriorPanel = target.As<StackPanel>();
                break;
            case 251:
                NavigationPanel = target.As<StackPanel>();
                break;
            case 252:
                NavZoneSection = target.As<PanelSection>();
                break;
            case 253:
                NavLegend = target.As<StackPanel>();
                break;
            case 254:
                NavZoneInspector = target.As<StackPanel>();
                break;
            case 255:
                target.As<Button>().Click += OnNavZonesFromChanges;
                break;
            case 256:
                target.As<Button>().Click += OnNavRebuildAll;
                break;
            case 257:
                NavZoneRows = target.As<StackPanel>();
                break;
            case 258:
            case 259:
            case 260:
            case 261:
                // Four unstored buttons (IDs 258–261) share OnAddNavZone, so the sender is the
                // only thing that tells them apart.
                target.As<Button>().Click += OnAddNavZone;
                break;
            case 262:
                NavTrianglesBox = target.As<CheckBox>();
                // Three display boxes share OnNavDisplay. Since Click comes after the clicked
                // box's IsChecked has flipped, the handler can read all three fields and apply the
                // complete set of options, whichever box was clicked.
                NavTrianglesBox.Click += OnNavDisplay;
                break;
            case 263:
                NavXrayBox = target.As<CheckBox>();
                NavXrayBox.Click += OnNavDisplay;
                break;
            case 264:
                NavDimBox = target.As<CheckBox>();
                NavDimBox.Click += OnNavDisplay;
                break;
            case 265:
                NavStats = target.As<TextBlock>();
                break;
            case 266:
                NavRangeSlider = target.As<Slider>();
                // Slider.ValueChanged is raised for every value step while the thumb is dragged
                // and whenever code assigns Value. OnNavRange therefore runs many times per drag.
                // NavRangeText (ID 267) is stored next to it.
                NavRangeSlider.ValueChanged += OnNavRange;
                break;
            case 267:
                NavRangeText = target.As<TextBlock>();
                break;
            case 268:
                NavPeopleButton = target.As<ToggleButton>();
                // NavPeopleButton and NavVehiclesButton share OnNavAgent. Each click flips only
                // the clicked toggle's IsChecked, so any relation between the two states is left
                // to the handler.
                NavPeopleButton.Click += OnNavAgent;
                break;
            case 269:
                NavVehiclesButton = target.As<ToggleButton>();
                NavVehiclesButton.Click += OnNavAgent;
                break;
            case 270:
                InteriorPanelContent = target.As<StackPanel>();
                break;
            case 271:
                LayerSection = target.As<PanelSection>();
                break;
            case 272:
                LayerAddSection = target.As<PanelSection>();
                break;
            case 273:
                LayerColoursSection = target.As<PanelSection>();
                break;
            case 274:
                LayerLegend = target.As<StackPanel>();
                break;
            case 275:
                LayerAddCollision = target.As<Grid>();
                break;
            case 276:
                LayerFitButton = target.As<Button>();
                LayerFitButton.Click += OnFitCollision;
                break;
            case 277:
                LayerAddOccluder = target.As<Grid>();
                break;
            case 278:
            case 279:
                target.As<Button>().Click += OnAddOccluder;
                break;
            case 280:
            case 281:
            case 282:
                target.As<Button>().Click += OnAddCollision;
                break;
            case 283:
                LayerHint = target.As<TextBlock>();
                break;
            case 284:
                OccluderSizeRow = target.As<Grid>();
                break;
            case 285:
                CollisionSourceRow = target.As<StackPanel>();
                break;
            case 286:
                LayerXrayBox = target.As<CheckBox>();
                // Five layer display boxes (IDs 286–288, 290 and 291) share OnLayerDisplay. Each
                // is stored, so the handler can read every option at once rather than only the
                // sender's.
                LayerXrayBox.Click += OnLayerDisplay;
                break;
            case 287:
                LayerFadeBox = target.As<CheckBox>();
                LayerFadeBox.Click += OnLayerDisplay;
                break;
            case 288:
                LayerDimBox = target.As<CheckBox>();
                LayerDimBox.Click += OnLayerDisplay;
                break;
            case 289:
                LayerStats = target.As<TextBlock>();
                break;
            case 290:
                LayerGameBox = target.As<CheckBox>();
                LayerGameBox.Click += OnLayerDisplay;
                break;
            case 291:
                LayerProjectBox = target.As<CheckBox>();
                LayerProjectBox.Click += OnLayerDisplay;
                break;
            case 292:
                OccluderSizeSlider = target.As<Slider>();
                OccluderSizeSlider.ValueChanged += OnOccluderSize;
                break;
            case 293:
                OccluderSizeText = target.As<TextBlock>();
                break;
            case 294:
                LayerRangeSlider = target.As<Slider>();
                LayerRangeSlider.ValueChanged += OnLayerRange;
                break;
            case 295:
                LayerRangeText = target.As<TextBlock>();
                break;
            case 296:
                InspectorWarning = target.As<Border>();
                break;
            case 297:
                ElevatorConvertBar = target.As<Border>();
                break;
            case 298:
                // Fourteen inspector PanelSections (IDs 298–311) are stored here with no events.
                // This method only keeps the references; it shows or hides none of them.
                TransformSection = target.As<PanelSection>();
                break;
            case 299:
                ArrangeSection = target.As<PanelSection>();
                break;
            case 300:
                StreamingSection = target.As<PanelSection>();
                break;
            case 301:
                LightSection = target.As<PanelSection>();
                break;
            case 302:
                DoorSection = target.As<PanelSection>();
                break;
            case 303:
                ResourceSection = target.As<PanelSection>();
                break;
            case 304:
                DecalSection = target.As<PanelSection>();
                break;
            case 305:
                SoundSection = target.As<PanelSection>();
                break;
            case 306:
                CustomSoundSection = target.As<PanelSection>();
                break;
            case 307:
                CollisionSection = target.As<PanelSection>();
                break;
            case 308:
                RoadSection = target.As<PanelSection>();
                break;
            case 309:
                ElevatorSection = target.As<PanelSection>();
                break;
            case 310:
                InfoSection = target.As<PanelSection>();
                break;
            case 311:
                MaterialsSection = target.As<PanelSection>();
                break;
            case 312:
                // OnDelete has three sources: this inspector button, the toolbar button with ID
                // 646 and the menu item with ID 785. Only DeleteButtonText, the text inside this
                // button, is stored.
                target.As<Button>().Click += OnDelete;
                break;
            case 313:
                DeleteButtonText = target.As<TextBlock>();
                break;
            case 314:
                MaterialsHint = target.As<TextBlock>();
                break;
            case 315:
                MaterialTiles = target.As<StackPanel>();
                break;
            case 316:
                ElementInfo = target.As<TextBlock>();
                break;
            case 317:
                InspectorMesh = target.As<TextBlock>();
                break;
            case 318:
                ElevatorInspector = target.As<StackPanel>();
                break;
            case 319:
                RoadVanillaPanel = target.As<StackPanel>();
                break;
            case 320:
                RoadDetails = target.As<StackPanel>();
                break;
            case 321:
                RoadSummary = target.As<TextBlock>();
                break;
            case 322:
                RoadProfileBox = target.As<Border>();
                break;
            case 323:
                RoadBankingRow = target.As<Grid>();
                break;
            case 324:
                RoadGroundBox = target.As<CheckBox>();
                RoadGroundBox.Click += OnRoadGround;
                break;
            case 325:
                RoadGroundRow = target.As<Grid>();
                break;
            case 326:
                RoadPlantsBox = target.As<CheckBox>();
                RoadPlantsBox.Click += OnRoadPlants;
                break;
            case 327:
                RoadJoinGameButton = target.As<Button>();
                RoadJoinGameButton.Click += OnRoadJoinGame;
                break;
            case 328:
                RoadOverpassBox = target.As<CheckBox>();
                RoadOverpassBox.Click += OnRoadOverpass;
                break;
            case 329:
                RoadTrafficButton = target.As<Button>();
                RoadTrafficButton.Click += OnRoadTrafficLanes;
                break;
            case 330:
                target.As<Button>().Click += OnRoadSmooth;
                break;
            case 331:
                target.As<Button>().Click += OnRoadEvenGrade;
                break;
            case 332:
                RoadDrawToggle = target.As<ToggleButton>();
                // RoadDrawToggle's IsChecked has already flipped when OnRoadDrawToggle runs.
                // Setting IsChecked from code raises no Click, so ending drawing elsewhere by
                // unchecking this toggle does not call the handler.
                RoadDrawToggle.Click += OnRoadDrawToggle;
                break;
            case 333:
                target.As<Button>().Click += OnRoadInsertPoint;
                break;
            case 334:
                target.As<Button>().Click += OnRoadDeletePoint;
                break;
            case 335:
                target.As<Button>().Click += OnRoadReverse;
                break;
            case 336:
                target.As<Button>().Click += OnRoadSnap;
                break;
            case 337:
                target.As<Button>().Click += OnRoadDelete;
                break;
            case 338:
                RoadPointHeader = target.As<TextBlock>();
                break;
            case 339:
                // RoadPointX, RoadPointY and RoadPointZ (IDs 340–342) have no ValueChanged
                // handler. Point edits take effect only when OnRoadPointApply reads them, and an
                // emptied box reads as NaN.
                target.As<Button>().Click += OnRoadPointApply;
                break;
            case 340:
                RoadPointZ = target.As<NumberBox>();
                break;
            case 341:
                RoadPointY = target.As<NumberBox>();
                break;
            case 342:
                RoadPointX = target.As<NumberBox>();
                break;
            case 343:
                RoadSlopeBox = target.As<NumberBox>();
                // RoadSlopeBox and RoadMarginBox share OnRoadGroundValue, while RoadBankingBox has
                // its own OnRoadBanking. Loading a road's values into these boxes from code raises
                // ValueChanged for each box whose value changes.
                RoadSlopeBox.ValueChanged += OnRoadGroundValue;
                break;
            case 344:
                RoadMarginBox = target.As<NumberBox>();
                RoadMarginBox.ValueChanged += OnRoadGroundValue;
                break;
            case 345:
                RoadBankingBox = target.As<NumberBox>();
                RoadBankingBox.ValueChanged += OnRoadBanking;
                break;
            case 346:
                RoadProfileCanvas = target.As<Canvas>();
                break;
            case 347:
                RoadVanillaText = target.As<TextBlock>();
                break;
            case 348:
                // As with the VFX preview, only the text inside the rebuild button is stored
                // (RoadVanillaButtonText, ID 349), not the button itself.
                target.As<Button>().Click += OnRebuildRoad;
                break;
            case 349:
                RoadVanillaButtonText = target.As<TextBlock>();
                break;
            case 350:
                CollisionSelectionHeader = target.As<TextBlock>();
                break;
            case 351:
                CollisionInspector = target.As<StackPanel>();
                break;
            case 352:
                CustomSoundEditor = target.As<StackPanel>();
                break;
            case 353:
                CustomSoundDetail = target.As<TextBlock>();
                break;
            case 354:
                CustomSoundPauseRow = target.As<Grid>();
                break;
            case 355:
                CustomSoundSyncedBox = target.As<CheckBox>();
                CustomSoundSyncedBox.Click += OnCustomSoundSynced;
                break;
            case 356:
                CustomSoundPauseMinBox = target.As<NumberBox>();
                // Five NumberBoxes (pause minimum, pause maximum, near, far and volume) share
                // OnCustomSoundNumber. The args carry only the old and new value, so the sender is
                // what tells the handler which setting changed. Writing an element's values into
                // these boxes calls the handler once for each box whose value moves.
                CustomSoundPauseMinBox.ValueChanged += OnCustomSoundNumber;
                break;
            case 357:
                CustomSoundPauseMaxBox = target.As<NumberBox>();
                CustomSoundPauseMaxBox.ValueChanged += OnCustomSoundNumber;
                break;
            case 358:
                CustomSoundPlaybackBox = target.As<ComboBox>();
                CustomSoundPlaybackBox.SelectionChanged += OnCustomSoundPlayback;
                break;
            case 359:
                CustomSoundNearBox = target.As<NumberBox>();
                CustomSoundNearBox.ValueChanged += OnCustomSoundNumber;
                break;
            case 360:
                CustomSoundFarBox = target.As<NumberBox>();
                CustomSoundFarBox.ValueChanged += OnCustomSoundNumber;
                break;
            case 361:
                CustomSoundVolumeBox = target.As<NumberBox>();
                CustomSoundVolumeBox.ValueChanged += OnCustomSoundNumber;
                break;
            case 362:
                CustomSoundBox = target.As<ComboBox>();
                CustomSoundBox.SelectionChanged += OnCustomSoundChosen;
                break;
            case 363:
                CustomSoundPlayButton = target.As<Button>();
                // Unlike the unstored listen and preview buttons, this play button is stored
                // together with its icon (ID 364), so code can reach both the button and its
                // glyph.
                CustomSoundPlayButton.Click += OnCustomSoundPlay;
                break;
            case 364:
                CustomSoundPlayIcon = target.As<FontIcon>();
                break;
            case 365:
                SoundEditor = target.As<Grid>();
                break;
            case 366:
                SoundEventDetail = target.As<TextBlock>();
                break;
            case 367:
                SoundEventName = target.As<TextBlock>();
                break;
            case 368:
                SoundEventPlayButton = target.As<Button>();
                SoundEventPlayButton.Click += OnSoundEventPlay;
                break;
            case 369:
                SoundEventPlayIcon = target.As<FontIcon>();
                break;
            case 370:
                SoundRadiusBox = target.As<NumberBox>();
                // OnElementNumberChanged is shared by seven boxes: SoundRadiusBox, DecalAlphaBox
                // and five light boxes (inner, outer, radius, intensity, temperature). The args
                // carry only old and new values, so the sender tells the handler which property
                // the number belongs to.
                SoundRadiusBox.ValueChanged += OnElementNumberChanged;
                break;
            case 371:
                DecalEditor = target.As<StackPanel>();
                break;
            case 372:
                DecalAlphaBox = target.As<NumberBox>();
                DecalAlphaBox.ValueChanged += OnElementNumberChanged;
                break;
            case 373:
                DecalColorButton = target.As<Button>();
                break;
            case 374:
                DecalColorSwatch = target.As<Border>();
                break;
            case 375:
                // This Flyout is not stored, and its Closed event is the only colour hook wired
                // here: neither DecalColorPicker (ID 376) nor DecalColorButton (ID 373) gets an
                // event. Closed is raised for any dismissal, light dismiss included, so
                // OnDecalColorClosed runs even when the colour was left unchanged.
                target.As<Flyout>().Closed += OnDecalColorClosed;
                break;
            case 376:
                DecalColorPicker = target.As<ColorPicker>();
                break;
            case 377:
                ResourceEditor = target.As<StackPanel>();
                break;
            case 378:
                ElementResourceBox = target.As<TextBox>();
                // Only KeyDown is subscribed on this box. Unlike the name boxes, which also commit
                // on LostFocus, text typed here and then left by moving focus reaches no handler
                // wired in this method.
                ElementResourceBox.KeyDown += OnElementResourceKey;
                break;
            case 379:
                ElementResourceNote = target.As<TextBlock>();
                break;
            case 380:
                UseListedResourceButton = target.As<Button>();
                UseListedResourceButton.Click += OnUseListedResource;
                break;
            case 381:
                EffectPlayRow = target.As<Grid>();
                break;
            case 382:
                EffectPlayInfo = target.As<TextBlock>();
                break;
            case 383:
                target.As<Button>().Click += OnEffectRestart;
                break;
            case 384:
                DoorEditor = target.As<StackPanel>();
                break;
            case 385:
                DoorDecorativeNote = target.As<TextBlock>();
                break;
            case 386:
                DoorBehaviour = target.As<StackPanel>();
                break;
            case 387:
                DoorAutoCloseBox = target.As<CheckBox>();
                DoorAutoCloseBox.Click += OnDoorClick;
                break;
            case 388:
                DoorToggleLockBox = target.As<CheckBox>();
                DoorToggleLockBox.Click += OnDoorClick;
                break;
            case 389:
                DoorDelayBox = target.As<NumberBox>();
                DoorDelayBox.ValueChanged += OnDoorNumberChanged;
                break;
            case 390:
                DoorSpeedBox = target.As<NumberBox>();
                DoorSpeedBox.ValueChanged += OnDoorNumberChanged;
                break;
            case 391:
                DoorOpeningBox = target.As<ComboBox>();
                // Three door ComboBoxes share OnDoorChanged. Because SelectionChanged also fires
                // for code-driven selection changes, loading a door's settings into them calls the
                // handler for each box whose selection moves.
                DoorOpeningBox.SelectionChanged += OnDoorChanged;
                break;
            case 392:
                DoorStateBox = target.As<ComboBox>();
                DoorStateBox.SelectionChanged += OnDoorChanged;
                break;
            case 393:
                DoorTypeBox = target.As<ComboBox>();
                DoorTypeBox.SelectionChanged += OnDoorChanged;
                break;
            case 394:
                DoorAppearanceBox = target.As<ComboBox>();
                DoorAppearanceBox.SelectionChanged += OnDoorAppearanceChanged;
                break;
            case 395:
                LightEditor = target.As<StackPanel>();
                break;
            case 396:
                SpotAngles = target.As<Grid>();
                break;
            case 397:
                LightShadowsBox = target.As<CheckBox>();
                // The shadow check box goes to OnElementPropertyChanged, not to the
                // OnElementNumberChanged used by the light's number boxes. Click is a
                // RoutedEventHandler taking RoutedEventArgs, while NumberBox.ValueChanged passes
                // NumberBoxValueChangedEventArgs. One method cannot match both delegate
                // signatures.
                LightShadowsBox.Click += OnElementPropertyChanged;
                break;
            case 398:
                LightInnerBox = target.As<NumberBox>();
                LightInnerBox.ValueChanged += OnElementNumberChanged;
                break;
            case 399:
                LightOuterBox = target.As<NumberBox>();
                LightOuterBox.ValueChanged += OnElementNumberChanged;
                break;
            case 400:
                LightRadiusBox = target.As<NumberBox>();
                LightRadiusBox.ValueChanged += OnElementNumberChanged;
                break;
            case 401:
                LightIntensityBox = target.As<NumberBox>();
                LightIntensityBox.ValueChanged += OnElementNumberChanged;
                break;
            case 402:
                LightColorButton = target.As<Button>();
                break;
            case 403:
                LightTemperatureBox = target.As<NumberBox>();
                LightTemperatureBox.ValueChanged += OnElementNumberChanged;
                break;
            case 404:
                LightColorSwatch = target.As<Border>();
                break;
            case 405:
                // The light colour follows the decal's pattern. The picker (ID 406) and button (ID
                // 402) get no events, and the unstored flyout's Closed, raised on every dismissal,
                // runs OnLightColorClosed.
                target.As<Flyout>().Closed += OnLightColorClosed;
                break;
            case 406:
                LightColorPicker = target.As<ColorPicker>();
                break;
            case 407:
                LightTypeBox = target.As<ComboBox>();
                LightTypeBox.SelectionChanged += OnLightTypeChanged;
                break;
            case 408:
                StreamingPanel = target.As<StackPanel>();
                break;
            case 409:
                AlignPanel = target.As<StackPanel>();
                break;
            case 410:
                target.As<Button>().Click += OnSeriesFit;
                break;
            case 411:
                // OnSeries and OnSeriesFit take their inputs from the five Series boxes (IDs
                // 413–417), which have no ValueChanged handler. The values are read at click time,
                // and an emptied box reads as NaN. SeriesButtonText (ID 412) is the text inside
                // this button.
                target.As<Button>().Click += OnSeries;
                break;
            case 412:
                SeriesButtonText = target.As<TextBlock>();
                break;
            case 413:
                SeriesCount = target.As<NumberBox>();
                break;
            case 414:
                SeriesTurn = target.As<NumberBox>();
                break;
            case 415:
                SeriesZ = target.As<NumberBox>();
                break;
            case 416:
                SeriesY = target.As<NumberBox>();
                break;
            case 417:
                SeriesX = target.As<NumberBox>();
                break;
            case 418:
                AlignGrid = target.As<Grid>();
                break;
            case 419:
                TransformEditor = target.As<StackPanel>();
                break;
            case 420:
                // OnMeshEditToggle is also subscribed by MeshEditToolButton (ID 641), a
                // ToggleButton. This source is a plain Button, so the toggle's IsChecked does not
                // change when the edit mode is switched from here.
                target.As<Button>().Click += OnMeshEditToggle;
                break;
            case 421:
                // Drop to ground, reset and duplicate are repeated on the floating toolbar (IDs
                // 644 and 645) and in the menu (IDs 784, 786 and 789). None of these copies is
                // stored.
                target.As<Button>().Click += OnDropToGround;
                break;
            case 422:
                target.As<Button>().Click += OnResetTransform;
                break;
            case 423:
                target.As<Button>().Click += OnDuplicate;
                break;
            case 424:
                ScaleZ = target.As<NumberBox>();
                // All nine transform boxes (scale, rotation and position, each assigned in Z, Y, X
                // order) share OnTransformEdited. ValueChanged fires for committed typing and for
                // any Value set from code. Writing a selection's transform into the boxes can
                // therefore call the handler up to nine times, each time with only one box updated
                // so far.
                ScaleZ.ValueChanged += OnTransformEdited;
                break;
            case 425:
                ScaleY = target.As<NumberBox>();
                ScaleY.ValueChanged += OnTransformEdited;
                break;
            case 426:
                ScaleX = target.As<NumberBox>();
                ScaleX.ValueChanged += OnTransformEdited;
                break;
            case 427:
                RotRoll = target.As<NumberBox>();
                RotRoll.ValueChanged += OnTransformEdited;
                break;
            case 428:
                RotPitch = target.As<NumberBox>();
                RotPitch.ValueChanged += OnTransformEdited;
                break;
            case 429:
                RotYaw = target.As<NumberBox>();
                RotYaw.ValueChanged += OnTransformEdited;
                break;
            case 430:
                PosZ = target.As<NumberBox>();
                PosZ.ValueChanged += OnTransformEdited;
                break;
            case 431:
                PosY = target.As<NumberBox>();
                PosY.ValueChanged += OnTransformEdited;
                break;
            case 432:
                PosX = target.As<NumberBox>();
                PosX.ValueChanged += OnTransformEdited;
                break;
            case 433:
                ElevatorConvertText = target.As<TextBlock>();
                break;
            case 434:
                target.As<Button>().Click += OnConvertToElevator;
                break;
            case 435:
                InspectorWarningText = target.As<TextBlock>();
                break;
            case 436:
                InspectorFolderButton = target.As<DropDownButton>();
                break;
            case 437:
                InspectorFolderGlyph = target.As<FontIcon>();
                break;
            case 438:
                InspectorFolderText = target.As<TextBlock>();
                break;
            case 439:
                InspectorFolderMenu = target.As<MenuFlyout>();
                // Opening is raised before the menu is shown, so items that
                // OnInspectorFolderMenuOpening adds or removes are in place when the menu appears,
                // each time it opens.
                InspectorFolderMenu.Opening += OnInspectorFolderMenuOpening;
                break;
            case 440:
                InspectorGlyphTile = target.As<Border>();
                break;
            case 441:
                InspectorColorButton = target.As<Button>();
                break;
            case 442:
                // OnFrameSelection has three sources: this inspector button, a toolbar button (ID
                // 643) and a menu item (ID 750).
                target.As<Button>().Click += OnFrameSelection;
                break;
            case 443:
                // OnDeselect is also subscribed by the menu item with ID 799.
                target.As<Button>().Click += OnDeselect;
                break;
            case 444:
                InspectorColorDot = target.As<Ellipse>();
                break;
            case 445:
                // Unlike the decal and light colour flyouts, this one is kept in a field and given
                // no Closed handler. Code holding InspectorColorFlyout can show or hide it
                // directly. No events are attached here to InspectorColorPalette (ID 446) or to
                // anything inside it.
                InspectorColorFlyout = target.As<Flyout>();
                break;
            case 446:
                InspectorColorPalette = target.As<StackPanel>();
                break;
            case 447:
                InspectorNameBox = target.As<TextBox>();
                // This box uses the same KeyDown-plus-LostFocus pairing as ProjectNameBox, so both
                // of its handlers can run for one edit.
                InspectorNameBox.KeyDown += OnInspectorNameKey;
                InspectorNameBox.LostFocus += OnInspectorNameCommit;
                break;
            case 448:
                InspectorType = target.As<TextBlock>();
                break;
            case 449:
                InspectorGlyph = target.As<FontIcon>();
                break;
            case 450:
                target.As<Button>().Click += OnShowAddTab;
                break;
            case 451:
                TrafficLaneSection = target.As<PanelSection>();
                break;
            case 452:
                TrafficLaneTitle = target.As<TextBlock>();
                break;
            case 453:
                TrafficLaneInfo = target.As<TextBlock>();
                break;
            case 454:
                TrafficFlagsGrid = target.As<VariableSizedWrapGrid>();
                break;
            case 455:
                // Unlike the other traffic check boxes, TrafficBothWaysBox gets no Click handler.
                // Ticking it triggers nothing until some code reads its IsChecked.
                TrafficBothWaysBox = target.As<CheckBox>();
                break;
            case 456:
                TrafficOutList = target.As<StackPanel>();
                break;
            case 457:
                TrafficInList = target.As<StackPanel>();
                break;
            case 458:
                target.As<Button>().Click += OnTrafficDeleteLane;
                break;
            case 459:
                TrafficDeleteBothButton = target.As<Button>();
                TrafficDeleteBothButton.Click += OnTrafficDeleteBoth;
                break;
            case 460:
                TrafficTwinButton = target.As<Button>();
                TrafficTwinButton.Click += OnTrafficTwin;
                break;
            case 461:
                TrafficRevertButton = target.As<Button>();
                TrafficRevertButton.Click += OnTrafficRevert;
                break;
            case 462:
                target.As<Button>().Click += OnTrafficInsertPoint;
                break;
            case 463:
                target.As<Button>().Click += OnTrafficDeletePoint;
                break;
            case 464:
                target.As<Button>().Click += OnTrafficAutoLink;
                break;
            case 465:
                TrafficReverseButton = target.As<Button>();
                TrafficReverseButton.Click += OnTrafficReverse;
                break;
            case 466:
                target.As<Button>().Click += OnTrafficLinkOut;
                break;
            case 467:
                target.As<Button>().Click += OnTrafficLinkIn;
                break;
            case 468:
                TrafficLaneWidthBox = target.As<NumberBox>();
                // Lane width and speed share OnTrafficLaneNumber, and the sender is what tells the
                // handler which value changed.
                TrafficLaneWidthBox.ValueChanged += OnTrafficLaneNumber;
                break;
            case 469:
                TrafficLaneSpeedBox = target.As<NumberBox>();
                TrafficLaneSpeedBox.ValueChanged += OnTrafficLaneNumber;
                break;
            case 470:
                TrafficDrawBothBox = target.As<CheckBox>();
                // The drawing options are split by event signature. The two check boxes go to
                // OnTrafficDrawSettings2 through Click, and the width and speed boxes (IDs 474 and
                // 475) go to OnTrafficDrawSettings through NumberBox.ValueChanged. A single method
                // cannot match both delegate types.
                TrafficDrawBothBox.Click += OnTrafficDrawSettings2;
                break;
            case 471:
                TrafficDrawLinkBox = target.As<CheckBox>();
                TrafficDrawLinkBox.Click += OnTrafficDrawSettings2;
                break;
            case 472:
                TrafficDrawButton = target.As<Button>();
                TrafficDrawButton.Click += OnTrafficDraw;
                break;
            case 473:
                TrafficDrawText = target.As<TextBlock>();
                break;
            case 474:
                TrafficDrawWidthBox = target.As<NumberBox>();
                TrafficDrawWidthBox.ValueChanged += OnTrafficDrawSettings;
                break;
            case 475:
                TrafficDrawSpeedBox = target.As<NumberBox>();
                TrafficDrawSpeedBox.ValueChanged += OnTrafficDrawSettings;
                break;
            case 476:
                TrafficKindBox = target.As<ComboBox>();
                TrafficKindBox.SelectionChanged += OnTrafficKind;
                break;
            case 477:
                TrafficStats = target.As<TextBlock>();
                break;
            case 478:
                TrafficLinksBox = target.As<CheckBox>();
                // Five filter check boxes (IDs 478–482) share OnTrafficFilter. All five are
                // stored, so the handler can rebuild the full filter from their IsChecked values
                // on any click.
                TrafficLinksBox.Click += OnTrafficFilter;
                break;
            case 479:
                TrafficDeadEndsBox = target.As<CheckBox>();
                TrafficDeadEndsBox.Click += OnTrafficFilter;
                break;
            case 480:
                TrafficRoadsBox = target.As<CheckBox>();
                TrafficRoadsBox.Click += OnTrafficFilter;
                break;
            case 481:
                TrafficPavementsBox = target.As<CheckBox>();
                TrafficPavementsBox.Click += OnTrafficFilter;
                break;
            case 482:
                TrafficDisabledBox = target.As<CheckBox>();
                TrafficDisabledBox.Click += OnTrafficFilter;
                break;
            case 483:
                TrafficRangeSlider = target.As<Slider>();
                TrafficRangeSlider.ValueChanged += OnTrafficRange;
                break;
            case 484:
                TrafficRangeText = target.As<TextBlock>();
                break;
            case 485:
                TerrainPaintSection = target.As<PanelSection>();
                break;
            case 486:
                TerrainEditedText = target.As<TextBlock>();
                break;
            case 487:
                TerrainClearButton = target.As<Button>();
                TerrainClearButton.Click += OnTerrainClear;
                break;
            case 488:
                TerrainLayerList = target.As<StackPanel>();
                break;
            case 489:
                TerrainShadingButton = target.As<Button>();
                TerrainShadingButton.Click += OnTerrainMaterialShading;
                break;
            case 490:
                TerrainSlopeBox = target.As<ComboBox>();
                TerrainSlopeBox.SelectionChanged += OnTerrainSlope;
                break;
            case 491:
                TerrainSlopeAngleBox = target.As<NumberBox>();
                TerrainSlopeAngleBox.ValueChanged += OnTerrainSlopeAngle;
                break;
            case 492:
                TerrainBrushGrid = target.As<VariableSizedWrapGrid>();
                break;
            case 493:
                TerrainFlattenRow = target.As<Grid>();
                break;
            case 494:
                TerrainNoiseRow = target.As<Grid>();
                break;
            case 495:
                TerrainCursorText = target.As<TextBlock>();
                break;
            case 496:
                TerrainFollowBox = target.As<CheckBox>();
                TerrainFollowBox.Click += OnTerrainFollow;
                break;
            case 497:
                TerrainNoiseSlider = target.As<Slider>();
                TerrainNoiseSlider.ValueChanged += OnTerrainNoise;
                break;
            case 498:
                target.As<Button>().Click += OnTerrainSeed;
                break;
            case 499:
                TerrainLevelBox = target.As<NumberBox>();
                TerrainLevelBox.ValueChanged += OnTerrainLevel;
                break;
            case 500:
                TerrainLevelUnderBox = target.As<CheckBox>();
                TerrainLevelUnderBox.Click += OnTerrainLevelUnder;
                break;
            case 501:
                TerrainHardnessSlider = target.As<Slider>();
                // The hardness, strength and size sliders each have their own handler and a
                // TextBlock next to them. ValueChanged fires on every step of a drag and on every
                // Value set from code, so each handler runs many times per drag.
                TerrainHardnessSlider.ValueChanged += OnTerrainHardness;
                break;
            case 502:
                TerrainHardnessText = target.As<TextBlock>();
                break;
            case 503:
                TerrainStrengthSlider = target.As<Slider>();
                TerrainStrengthSlider.ValueChanged += OnTerrainStrength;
                break;
            case 504:
                TerrainStrengthText = target.As<TextBlock>();
                break;
            case 505:
                TerrainSizeSlider = target.As<Slider>();
                TerrainSizeSlider.ValueChanged += OnTerrainSize;
                break;
            case 506:
                TerrainSizeText = target.As<TextBlock>();
                break;
            case 507:
                MeshEditTitle = target.As<TextBlock>();
                break;
            case 508:
                MeshEditStats = target.As<TextBlock>();
                break;
            case 509:
                MeshSelectionText = target.As<TextBlock>();
                break;
            case 510:
                MeshJambsBox = target.As<CheckBox>();
                MeshJambsBox.Click += OnMeshJambs;
                break;
            case 511:
                target.As<Button>().Click += OnMeshCutSelection;
                break;
            case 512:
                MeshHistoryText = target.As<TextBlock>();
                break;
            case 513:
                MeshLinkedText = target.As<TextBlock>();
                break;
            case 514:
                target.As<Button>().Click += OnMeshRevert;
                break;
            case 515:
                target.As<Button>().Click += OnMeshEditDone;
                break;
            case 516:
                MeshRemoveCollisionButton = target.As<Button>();
                MeshRemoveCollisionButton.Click += OnMeshRemoveCollision;
                break;
            case 517:
                MeshRemoveOccludersButton = target.As<Button>();
                MeshRemoveOccludersButton.Click += OnMeshRemoveOccluders;
                break;
            case 518:
                // MeshUvOffsetU and MeshUvOffsetV, like MeshUvScale and MeshUvRotate (IDs 522 and
                // 523), have no ValueChanged handler. Changing them triggers nothing in this
                // method; the UV apply and project buttons (IDs 520 and 521) are the wired events
                // beside them.
                MeshUvOffsetU = target.As<NumberBox>();
                break;
            case 519:
                MeshUvOffsetV = target.As<NumberBox>();
                break;
            case 520:
                target.As<Button>().Click += OnMeshUvApply;
                break;
            case 521:
                target.As<Button>().Click += OnMeshUvProject;
                break;
            case 522:
                MeshUvScale = target.As<NumberBox>();
                break;
            case 523:
                MeshUvRotate = target.As<NumberBox>();
                break;
            case 524:
                MeshUvCanvas = target.As<Canvas>();
                // All three pointer events are attached to the same canvas. PointerMoved is raised
                // for every movement over it, with or without a button held down. OnMeshUvMoved
                // therefore sees moves that belong to no drag, and a drag in progress can be
                // recognised only from state set in OnMeshUvPressed.
                MeshUvCanvas.PointerPressed += OnMeshUvPressed;
                MeshUvCanvas.PointerMoved += OnMeshUvMoved;
                MeshUvCanvas.PointerReleased += OnMeshUvReleased;
                break;
            case 525:
                MeshPartBox = target.As<ComboBox>();
                // MeshPartBox gets no SelectionChanged handler, so choosing a part triggers
                // nothing from this method.
                break;
            case 526:
                target.As<Button>().Click += OnMeshMoveToPart;
                break;
            case 527:
                target.As<Button>().Click += OnMeshDeleteFaces;
                break;
            case 528:
                target.As<Button>().Click += OnMeshSubdivide;
                break;
            case 529:
                target.As<Button>().Click += OnMeshFlip;
                break;
            case 530:
                target.As<Button>().Click += OnMeshSmooth;
                break;
            case 531:
                target.As<Button>().Click += OnMeshFlat;
                break;
            case 532:
                target.As<Button>().Click += OnMeshTwoSided;
                break;
            case 533:
                target.As<Button>().Click += OnMeshExtrude;
                break;
            case 534:
                // MeshExtrudeBox is stored without a handler, unlike the cut depth and grid boxes
                // (IDs 535 and 536) that follow. Its value is only what is read when the extrude
                // button (ID 533) fires.
                MeshExtrudeBox = target.As<NumberBox>();
                break;
            case 535:
                MeshCutDepthBox = target.As<NumberBox>();
                MeshCutDepthBox.ValueChanged += OnMeshCutDepth;
                break;
            case 536:
                MeshCutGridBox = target.As<NumberBox>();
                MeshCutGridBox.ValueChanged += OnMeshCutGrid;
                break;
            case 537:
                target.As<Button>().Click += OnMeshSelectAll;
                break;
            case 538:
                target.As<Button>().Click += OnMeshSelectNone;
                break;
            case 539:
                target.As<Button>().Click += OnMeshSelectLinked;
                break;
            case 540:
                target.As<Button>().Click += OnMeshSelectCoplanar;
                break;
            case 541:
                MeshVertexMode = target.As<ToggleButton>();
                // The vertex, face and cut mode toggles each have their own handler. A click flips
                // only the clicked toggle's IsChecked. Nothing here unchecks the others, and
                // setting their IsChecked from a handler raises no Click on them.
                MeshVertexMode.Click += OnMeshVertexMode;
                break;
            case 542:
                MeshFaceMode = target.As<ToggleButton>();
                MeshFaceMode.Click += OnMeshFaceMode;
                break;
            case 543:
                MeshCutMode = target.As<ToggleButton>();
                MeshCutMode.Click += OnMeshCutMode;
                break;
            case 544:
                SidebarTabs = target.As<SelectorBar>();
                // OnSidebarTab is the only handler for the five SelectorBarItems stored under IDs
                // 545–549. None of them, nor the panels InspectorPanel, AddPanel, WorldPanel,
                // ProjectPanel and LivePanel, gets an event of its own.
                SidebarTabs.SelectionChanged += OnSidebarTab;
                break;
            case 545:
                InspectorTab = target.As<SelectorBarItem>();
                break;
            case 546:
                AddTab = target.As<SelectorBarItem>();
                break;
            case 547:
                WorldTab = target.As<SelectorBarItem>();
                break;
            case 548:
                ProjectTab = target.As<SelectorBarItem>();
                break;
            case 549:
                LiveTab = target.As<SelectorBarItem>();
                break;
            case 550:
                ProjectTreePane = target.As<Grid>();
                break;
            case 551:
                WorldObjectsPane = target.As<Grid>();
                break;
            case 552:
                EntityList = target.As<ListView>();
                // Double-tapping an entry begins with a tap that can change selection, so
                // OnEntitySelected may already have run for that entry when OnEntityDoubleTapped
                // is raised.
                EntityList.SelectionChanged += OnEntitySelected;
                EntityList.DoubleTapped += OnEntityDoubleTapped;
                break;
            case 558:
                EntityCount = target.As<TextBlock>();
                break;
            case 559:
                EditableOnly = target.As<CheckBox>();
                EditableOnly.Click += OnEntityFilter;
                break;
            case 560:
                OutlinerList = target.As<ListView>();
                // DragItemsStarting is raised only while the list's CanDragItems is true. It
                // passes the dragged items and lets the handler fill the drag data. Row-level
                // DragOver and Drop (ID 565) run first for a drop on a row. Unless they mark the
                // event handled, it bubbles to these list handlers and then on towards Root.
                OutlinerList.DragItemsStarting += OnOutlinerDragStarting;
                OutlinerList.DragOver += OnOutlinerListDragOver;
                OutlinerList.Drop += OnOutlinerListDrop;
                OutlinerList.KeyDown += OnOutlinerKey;
                // RightTapped on the list also receives right taps made on rows. They bubble here
                // after OnOutlinerRowRightTapped unless that handler marks them handled.
                OutlinerList.RightTapped += OnOutlinerBackgroundRightTapped;
                break;
            case 561:
                OutlinerEmpty = target.As<StackPanel>();
                break;
            case 562:
                OutlinerEmptyTitle = target.As<TextBlock>();
                break;
            case 563:
                OutlinerEmptyText = target.As<TextBlock>();
                break;
            case 565:
                // The row Grid is held only in a local variable. Each Grid that arrives under this
                // ID gets all six handlers, and no single row is remembered, so handlers must
                // identify the row through their sender.
                Grid outlinerRow = target.As<Grid>();
                // For a double tap, Tapped is raised for the first tap before DoubleTapped, so
                // OnOutlinerRowTapped also runs as part of every double tap.
                outlinerRow.Tapped += OnOutlinerRowTapped;
                outlinerRow.DoubleTapped += OnOutlinerRowDoubleTapped;
                outlinerRow.RightTapped += OnOutlinerRowRightTapped;
                // DragLeave is subscribed only at row level, so per-row drag state set in
                // OnOutlinerRowDragOver has two endings: DragLeave when the pointer moves off the
                // row, and Drop when the item lands on it.
                outlinerRow.DragOver += OnOutlinerRowDragOver;
                outlinerRow.DragLeave += OnOutlinerRowDragLeave;
                outlinerRow.Drop += OnOutlinerRowDrop;
                break;
            case 569:
                target.As<Button>().Click += OnOutlinerChevron;
                break;
            case 572:
                // Like the row Grid, each rename box is kept only in a local variable. It gets the
                // KeyDown-plus-LostFocus pair, so both handlers can run for one rename, and they
                // must find their row through the sender.
                TextBox renameBox = target.As<TextBox>();
                renameBox.KeyDown += OnOutlinerRenameKey;
                renameBox.LostFocus += OnOutlinerRenameLost;
                break;
            case 574:
                target.As<Button>().Click += OnOutlinerEye;
                break;
            case 575:
                target.As<Button>().Click += OnOutlinerLock;
                break;
            case 579:
                OutlinerSearch = target.As<TextBox>();
                // OutlinerSearch behaves like AddSearch: TextChanged is raised asynchronously for
                // each edit and for every assignment of Text from code.
                OutlinerSearch.TextChanged += OnOutlinerSearch;
                break;
            case 580:
                ActiveFolderBar = target.As<Grid>();
                break;
            case 581:
                IsolationBar = target.As<Grid>();
                break;
            case 582:
                IsolationText = target.As<TextBlock>();
                break;
            case 583:
                target.As<Button>().Click += OnExitIsolation;
                break;
            case 584:
                ActiveFolderText = target.As<TextBlock>();
                break;
            case 585:
                target.As<Button>().Click += OnClearActiveFolder;
                break;
            case 586:
                NewFolderButton = target.As<Button>();
                // OnNewFolder is also subscribed by the menu item with ID 787. Only this button is
                // stored.
                NewFolderButton.Click += OnNewFolder;
                break;
            case 587:
                ExpandAllButton = target.As<Button>();
                ExpandAllButton.Click += OnExpandAll;
                break;
            case 588:
                OutlinerFilterButton = target.As<Button>();
                break;
            case 589:
                FilterMeshes = target.As<ToggleMenuFlyoutItem>();
                // Eight ToggleMenuFlyoutItems (IDs 589–596) share OnOutlinerFilter and are all
                // stored, so the handler can read every filter's IsChecked. Setting IsChecked on
                // them from code raises no Click.
                FilterMeshes.Click += OnOutlinerFilter;
                break;
            case 590:
                FilterLights = target.As<ToggleMenuFlyoutItem>();
                FilterLights.Click += OnOutlinerFilter;
                break;
            case 591:
                FilterEffects = target.As<ToggleMenuFlyoutItem>();
                FilterEffects.Click += OnOutlinerFilter;
                break;
            case 592:
                FilterEntities = target.As<ToggleMenuFlyoutItem>();
                FilterEntities.Click += OnOutlinerFilter;
                break;
            case 593:
                FilterCollision = target.As<ToggleMenuFlyoutItem>();
                FilterCollision.Click += OnOutlinerFilter;
                break;
            case 594:
                FilterRoads = target.As<ToggleMenuFlyoutItem>();
                FilterRoads.Click += OnOutlinerFilter;
                break;
            case 595:
                FilterTraffic = target.As<ToggleMenuFlyoutItem>();
                FilterTraffic.Click += OnOutlinerFilter;
                break;
            case 596:
                FilterGame = target.As<ToggleMenuFlyoutItem>();
                FilterGame.Click += OnOutlinerFilter;
                break;
            case 597:
                ProjectScopeButton = target.As<ToggleButton>();
                // ProjectScopeButton and WorldScopeButton share OnOutlinerScope. Each click flips
                // only the clicked toggle, so any either-or relation between them is up to the
                // handler.
                ProjectScopeButton.Click += OnOutlinerScope;
                break;
            case 598:
                WorldScopeButton = target.As<ToggleButton>();
                WorldScopeButton.Click += OnOutlinerScope;
                break;
            case 599:
                ViewportFocus = target.As<ContentControl>();
                break;
            case 600:
                ToolbarCanvas = target.As<Canvas>();
                break;
            case 601:
                ToolBox = target.As<Border>();
                break;
            case 602:
                HintCard = target.As<Border>();
                break;
            case 603:
                AgentFeed = target.As<Grid>();
                break;
            case 604:
                FieldOfViewToast = target.As<Border>();
                break;
            case 605:
                Crosshair = target.As<Ellipse>();
                break;
            case 606:
                WelcomeCard = target.As<Border>();
                break;
            case 607:
                // These welcome-card fields parallel the home screen's HomeLoadingPanel,
                // HomeGamePanel, HomeLoadingText and HomeDetectedButton. Both sets use the same
                // OnBrowseGame and OnUseDetectedGame handlers but separate fields, so a change
                // written to one set does not appear on the other.
                LoadingPanel = target.As<StackPanel>();
                break;
            case 608:
                ChooseGamePanel = target.As<StackPanel>();
                break;
            case 609:
                WelcomeRecentPanel = target.As<StackPanel>();
                break;
            case 610:
                target.As<Button>().Click += OnOpen77Site;
                break;
            case 611:
                WelcomeRecentList = target.As<StackPanel>();
                break;
            case 612:
                target.As<Button>().Click += OnBrowseGame;
                break;
            case 613:
                DetectedGameButton = target.As<Button>();
                DetectedGameButton.Click += OnUseDetectedGame;
                break;
            case 614:
                LoadingText = target.As<TextBlock>();
                break;
            case 615:
                WelcomeSubtitle = target.As<TextBlock>();
                break;
            case 616:
                FieldOfViewToastText = target.As<TextBlock>();
                break;
            case 617:
                HoldCard = target.As<Border>();
                break;
            case 618:
                StreamingCard = target.As<Border>();
                break;
            case 619:
                StreamingRing = target.As<ProgressRing>();
                break;
            case 620:
                StreamingText = target.As<TextBlock>();
                break;
            case 621:
                HoldIcon = target.As<FontIcon>();
                break;
            case 622:
                HoldText = target.As<TextBlock>();
                break;
            case 623:
                HoldResume = target.As<Button>();
                HoldResume.Click += OnResumeLoading;
                break;
            case 624:
                AgentFeedArea = target.As<Grid>();
                break;
            case 625:
                AgentFeedStack = target.As<StackPanel>();
                // SizeChanged on this StackPanel fires whenever its height changes for any reason.
                // That includes entries being added or removed, not only window resizes.
                AgentFeedStack.SizeChanged += OnAgentFeedSize;
                break;
            case 626:
                AgentFeedHeader = target.As<Border>();
                break;
            case 627:
                AgentFeedName = target.As<TextBlock>();
                break;
            case 628:
                AgentFeedCount = target.As<TextBlock>();
                break;
            case 629:
                AgentFeedToggle = target.As<Button>();
                AgentFeedToggle.Click += OnAgentFeedToggle;
                break;
            case 630:
                HintText = target.As<TextBlock>();
                break;
            case 631:
                SelectTool = target.As<ToggleButton>();
                // Ten tool ToggleButtons (IDs 631–640) share OnToolClick, and each is stored. A
                // click flips only the sender's IsChecked, so clearing the other nine is left to
                // the handler. Setting their IsChecked from code raises no Click.
                // MeshEditToolButton is not part of this group and has its own handler.
                SelectTool.Click += OnToolClick;
                break;
            case 632:
                MoveTool = target.As<ToggleButton>();
                MoveTool.Click += OnToolClick;
                break;
            case 633:
                RotateTool = target.As<ToggleButton>();
                RotateTool.Click += OnToolClick;
                break;
            case 634:
                ScaleTool = target.As<ToggleButton>();
                ScaleTool.Click += OnToolClick;
                break;
            case 635:
                PlaceTool = target.As<ToggleButton>();
                PlaceTool.Click += OnToolClick;
                break;
            case 636:
                RoadTool = target.As<ToggleButton>();
                RoadTool.Click += OnToolClick;
                break;
            case 637:
                ElementTool = target.As<ToggleButton>();
                ElementTool.Click += OnToolClick;
                break;
            case 638:
                TrafficTool = target.As<ToggleButton>();
                TrafficTool.Click += OnToolClick;
                break;
            case 639:
                ElevatorTool = target.As<ToggleButton>();
                ElevatorTool.Click += OnToolClick;
                break;
            case 640:
                TerrainTool = target.As<ToggleButton>();
                TerrainTool.Click += OnToolClick;
                break;
            case 641:
                MeshEditToolButton = target.As<ToggleButton>();
                // This toggle's IsChecked flips when it is clicked, but not when OnMeshEditToggle
                // runs from the inspector Button (ID 420). The toggle and the edit mode agree only
                // if the handler sets IsChecked itself.
                MeshEditToolButton.Click += OnMeshEditToggle;
                break;
            case 642:
                target.As<Button>().Click += OnOpenLibrary;
                break;
            case 643:
                target.As<Button>().Click += OnFrameSelection;
                break;
            case 644:
                target.As<Button>().Click += OnDropToGround;
                break;
            case 645:
                target.As<Button>().Click += OnDuplicate;
                break;
            case 646:
                target.As<Button>().Click += OnDelete;
                break;
            case 647:
                FloatingToolbar = target.As<Border>();
                break;
            case 648:
                ToolbarItems = target.As<StackPanel>();
                break;
            case 649:
                ToolbarGrip = target.As<GripBorder>();
                ToolbarGrip.DoubleTapped += OnToolbarGripDoubleTapped;
                break;
            case 650:
                FlyModeButton = target.As<ToggleButton>();
                // FlyModeButton and WalkModeButton are separate ToggleButtons with separate
                // handlers. A click flips only the one clicked, and setting the other's IsChecked
                // from a handler raises no further Click.
                FlyModeButton.Click += OnFlyMode;
                break;
            case 651:
                WalkModeButton = target.As<ToggleButton>();
                WalkModeButton.Click += OnWalkMode;
                break;
            case 652:
                LayerButton = target.As<Button>();
                break;
            case 653:
                FieldOfViewButton = target.As<Button>();
                // OnFieldOfViewReset is this button's only handler. The five field-of-view menu
                // items (IDs 777–781) go to a different handler, OnFieldOfViewMenu.
                FieldOfViewButton.Click += OnFieldOfViewReset;
                break;
            case 654:
                LocalSpaceButton = target.As<ToggleButton>();
                LocalSpaceButton.Click += OnSpaceToggle;
                break;
            case 655:
                SnapButton = target.As<ToggleButton>();
                SnapButton.Click += OnSnapToggle;
                break;
            case 656:
                SnapObjectsButton = target.As<ToggleButton>();
                SnapObjectsButton.Click += OnSnapObjectsToggle;
                break;
            case 657:
                PivotButton = target.As<DropDownButton>();
                break;
            case 658:
                DistanceBox = target.As<ComboBox>();
                DistanceBox.SelectionChanged += OnDistanceChanged;
                break;
            case 659:
                MaterialsButton = target.As<DropDownButton>();
                break;
            case 660:
                WireframeButton = target.As<ToggleButton>();
                // WireframeButton and WireframeMenu (ID 751) have separate handlers, as do
                // AtmosphereButton and AtmosphereMenu (ID 728). Clicking one does not change the
                // other's IsChecked. Setting IsChecked on the other from a handler raises no Click
                // there, so updating each other cannot loop.
                WireframeButton.Click += OnWireframeToggle;
                break;
            case 661:
                AtmosphereButton = target.As<ToggleButton>();
                AtmosphereButton.Click += OnAtmosphereToggle;
                break;
            case 662:
                MaterialsLabel = target.As<TextBlock>();
                break;
            case 663:
                // Opened is raised after the flyout is visible, so OnMaterialsFlyoutOpened updates
                // content that is already on screen. The Opening events wired for
                // InspectorFolderMenu and AccountMenu fire before display instead.
                target.As<Flyout>().Opened += OnMaterialsFlyoutOpened;
                break;
            case 664:
                MaterialsSwitch = target.As<ToggleSwitch>();
                MaterialsSwitch.Toggled += OnMaterialsSwitch;
                break;
            case 665:
                MaterialStats = target.As<TextBlock>();
                break;
            case 666:
                TextureQualityBox = target.As<ComboBox>();
                TextureQualityBox.SelectionChanged += OnTextureQuality;
                break;
            case 667:
                MaterialRangeSlider = target.As<Slider>();
                MaterialRangeSlider.ValueChanged += OnMaterialRange;
                break;
            case 668:
                MaterialRangeText = target.As<TextBlock>();
                break;
            case 669:
                PivotLabel = target.As<TextBlock>();
                break;
            case 670:
                PivotActive = target.As<RadioMenuFlyoutItem>();
                // The three pivot radio items share OnPivotMode. PivotButton (ID 657) and
                // PivotLabel (ID 669) are stored without events, so any change to the label has to
                // be made by the handler.
                PivotActive.Click += OnPivotMode;
                break;
            case 671:
                PivotCenter = target.As<RadioMenuFlyoutItem>();
                PivotCenter.Click += OnPivotMode;
                break;
            case 672:
                PivotIndividual = target.As<RadioMenuFlyoutItem>();
                PivotIndividual.Click += OnPivotMode;
                break;
            case 673:
                SpaceLabel = target.As<TextBlock>();
                break;
            case 674:
                FieldOfViewLabel = target.As<TextBlock>();
                break;
            case 675:
                SpeedSlider = target.As<Slider>();
                SpeedSlider.ValueChanged += OnSpeedChanged;
                break;
            case 676:
                SpeedLabel = target.As<TextBlock>();
                break;
            case 677:
                LayerButtonIcon = target.As<FontIcon>();
                break;
            case 678:
                LayerButtonText = target.As<TextBlock>();
                break;
            case 679:
                SceneLayerButton = target.As<RadioMenuFlyoutItem>();
                // Five layer radio items share OnLayerClick and are all stored. LayerButton (ID
                // 652), its icon and its text (IDs 677 and 678) get no events, so reflecting the
                // chosen layer on the button is left to the handler.
                SceneLayerButton.Click += OnLayerClick;
                break;
            case 680:
                CollisionLayerButton = target.As<RadioMenuFlyoutItem>();
                CollisionLayerButton.Click += OnLayerClick;
                break;
            case 681:
                OcclusionLayerButton = target.As<RadioMenuFlyoutItem>();
                OcclusionLayerButton.Click += OnLayerClick;
                break;
            case 682:
                NavigationLayerButton = target.As<RadioMenuFlyoutItem>();
                NavigationLayerButton.Click += OnLayerClick;
                break;
            case 683:
                InteriorLayerButton = target.As<RadioMenuFlyoutItem>();
                InteriorLayerButton.Click += OnLayerClick;
                break;
            case 684:
                ToolbarHorizontalItem = target.As<RadioMenuFlyoutItem>();
                // Toolbar orientation is reachable from three items. Two RadioMenuFlyoutItems here
                // share OnToolbarOrientation, and ToolbarVerticalMenu (ID 725), a
                // ToggleMenuFlyoutItem, has its own OnToolbarVerticalMenu. None of them updates
                // the others' checked state from this method.
                ToolbarHorizontalItem.Click += OnToolbarOrientation;
                break;
            case 685:
                ToolbarVerticalItem = target.As<RadioMenuFlyoutItem>();
                ToolbarVerticalItem.Click += OnToolbarOrientation;
                break;
            case 686:
                target.As<MenuFlyoutItem>().Click += OnResetToolbar;
                break;
            case 687:
                ToolbarGripIcon = target.As<FontIcon>();
                break;
            case 688:
                Viewport = target.As<SwapChainPanel>();
                break;
            case 689:
                CaptionColumn = target.As<ColumnDefinition>();
                break;
            case 690:
                MainMenu = target.As<MenuBar>();
                break;
            case 691:
                DragRegion = target.As<Grid>();
                break;
            case 692:
                DirtyDot = target.As<Ellipse>();
                break;
            case 693:
                CollabButton = target.As<Button>();
                CollabButton.Click += OnCollabButton;
                break;
            case 694:
                AccountButton = target.As<Button>();
                break;
            case 695:
                Open77Button = target.As<Button>();
                Open77Button.Click += OnOpen77Site;
                break;
            case 696:
                AccountLabel = target.As<TextBlock>();
                break;
            case 697:
                AccountAvatar = target.As<Ellipse>();
                break;
            case 698:
                AccountInitial = target.As<TextBlock>();
                break;
            case 699:
                AccountIcon = target.As<FontIcon>();
                break;
            case 700:
                AccountMenu = target.As<MenuFlyout>();
                // Opening is raised before AccountMenu is shown, so OnAccountMenuOpening can
                // adjust its items first. AccountButton (ID 694) gets no Click handler in this
                // method.
                AccountMenu.Opening += OnAccountMenuOpening;
                break;
            case 701:
                CollabLabel = target.As<TextBlock>();
                break;
            case 702:
                CollabIcon = target.As<FontIcon>();
                break;
            case 703:
                CollabDot = target.As<Ellipse>();
                break;
            case 704:
                ProjectTitleButton = target.As<Button>();
                // Click, PointerEntered and PointerExited are independent events on the title
                // button. The two pointer events are raised as a pointer crosses the button's
                // bounds, whether or not a click follows.
                ProjectTitleButton.Click += OnProjectTitleClick;
                ProjectTitleButton.PointerEntered += OnProjectTitleEnter;
                ProjectTitleButton.PointerExited += OnProjectTitleExit;
                break;
            case 705:
                ProjectTitleBox = target.As<TextBox>();
                // The title box uses the KeyDown-plus-LostFocus pairing, with OnProjectTitleLost
                // for focus loss, so both handlers can run for the same edit.
                ProjectTitleBox.KeyDown += OnProjectTitleKey;
                ProjectTitleBox.LostFocus += OnProjectTitleLost;
                break;
            case 706:
                ProjectTitle = target.As<TextBlock>();
                break;
            case 707:
                ProjectTitleIcon = target.As<FontIcon>();
                break;
            case 708:
                target.As<MenuFlyoutItem>().Click += OnOpenMcp;
                break;
            case 709:
                target.As<MenuFlyoutItem>().Click += OnShortcuts;
                break;
            case 710:
                target.As<MenuFlyoutItem>().Click += OnShowControls;
                break;
            case 711:
                target.As<MenuFlyoutItem>().Click += OnRecordDumps;
                break;
            case 712:
                target.As<MenuFlyoutItem>().Click += OnOpenLogs;
                break;
            case 713:
                // LanguageMenu is a second language host besides HomeLanguageMenu. Like that one,
                // it is stored with no items added and no events subscribed here.
                LanguageMenu = target.As<MenuFlyoutSubItem>();
                break;
            case 714:
                target.As<MenuFlyoutItem>().Click += OnCredits;
                break;
            case 715:
                target.As<MenuFlyoutItem>().Click += OnAbout;
                break;
            case 716:
                target.As<MenuFlyoutItem>().Click += OnShareWorld;
                break;
            case 717:
                target.As<MenuFlyoutItem>().Click += OnJoinSharedWorld;
                break;
            case 718:
                target.As<MenuFlyoutItem>().Click += OnOpenFromCloud;
                break;
            case 719:
                target.As<MenuFlyoutItem>().Click += OnStartSession;
                break;
            case 720:
                target.As<MenuFlyoutItem>().Click += OnJoinSession;
                break;
            case 721:
                target.As<MenuFlyoutItem>().Click += OnShowSessionPanel;
                break;
            case 722:
                CopyInvitationMenu = target.As<MenuFlyoutItem>();
                CopyInvitationMenu.Click += OnCopyInvitation;
                break;
            case 723:
                LeaveSessionMenu = target.As<MenuFlyoutItem>();
                LeaveSessionMenu.Click += OnLeaveSession;
                break;
            case 724:
                target.As<MenuFlyoutItem>().Click += OnOpenLibrary;
                break;
            case 725:
                ToolbarVerticalMenu = target.As<ToggleMenuFlyoutItem>();
                // ToolbarVerticalMenu is a ToggleMenuFlyoutItem with its own handler, separate
                // from the two orientation radio items (IDs 684 and 685). Its IsChecked does not
                // follow theirs through anything in this method.
                ToolbarVerticalMenu.Click += OnToolbarVerticalMenu;
                break;
            case 726:
                target.As<MenuFlyoutItem>().Click += OnResetToolbar;
                break;
            case 727:
                DistantMenu = target.As<ToggleMenuFlyoutItem>();
                DistantMenu.Click += OnDistantMenu;
                break;
            case 728:
                AtmosphereMenu = target.As<ToggleMenuFlyoutItem>();
                AtmosphereMenu.Click += OnAtmosphereMenu;
                break;
            case 729:
                NightMenu = target.As<ToggleMenuFlyoutItem>();
                NightMenu.Click += OnNightMenu;
                break;
            case 730:
                VariantsMenu = target.As<MenuFlyoutSubItem>();
                break;
            case 731:
                PlayEffectsMenu = target.As<ToggleMenuFlyoutItem>();
                PlayEffectsMenu.Click += OnPlayEffectsMenu;
                break;
            case 732:
                HearGameSoundsMenu = target.As<ToggleMenuFlyoutItem>();
                HearGameSoundsMenu.Click += OnHearGameSoundsMenu;
                break;
            case 733:
                HearSoundsMenu = target.As<ToggleMenuFlyoutItem>();
                HearSoundsMenu.Click += OnHearSoundsMenu;
                break;
            case 734:
                LoadingMenu = target.As<MenuFlyoutSubItem>();
                break;
            case 735:
                PreflightMenu = target.As<ToggleMenuFlyoutItem>();
                PreflightMenu.Click += OnPreflightMenu;
                break;
            case 736:
                target.As<MenuFlyoutItem>().Click += OnPrepareCity;
                break;
            case 737:
                LoadingFollow = target.As<RadioMenuFlyoutItem>();
                // Seven radio items (IDs 737–743) share OnLoadingMenu and are all stored. The
                // sender, compared against these fields, is what tells the handler which option
                // was chosen.
                LoadingFollow.Click += OnLoadingMenu;
                break;
            case 738:
                LoadingKeep = target.As<RadioMenuFlyoutItem>();
                LoadingKeep.Click += OnLoadingMenu;
                break;
            case 739:
                LoadingArea150 = target.As<RadioMenuFlyoutItem>();
                LoadingArea150.Click += OnLoadingMenu;
                break;
            case 740:
                LoadingArea300 = target.As<RadioMenuFlyoutItem>();
                LoadingArea300.Click += OnLoadingMenu;
                break;
            case 741:
                LoadingArea600 = target.As<RadioMenuFlyoutItem>();
                LoadingArea600.Click += OnLoadingMenu;
                break;
            case 742:
                LoadingArea1000 = target.As<RadioMenuFlyoutItem>();
                LoadingArea1000.Click += OnLoadingMenu;
                break;
            case 743:
                LoadingAreaOther = target.As<RadioMenuFlyoutItem>();
                LoadingAreaOther.Click += OnLoadingMenu;
                break;
            case 744:
                DrawDistanceNone = target.As<RadioMenuFlyoutItem>();
                // Six draw-distance radio items (IDs 744–749) share OnDrawDistanceMenu. As with
                // the loading items, the sender is what distinguishes them.
                DrawDistanceNone.Click += OnDrawDistanceMenu;
                break;
            case 745:
                DrawDistance100 = target.As<RadioMenuFlyoutItem>();
                DrawDistance100.Click += OnDrawDistanceMenu;
                break;
            case 746:
                DrawDistance200 = target.As<RadioMenuFlyoutItem>();
                DrawDistance200.Click += OnDrawDistanceMenu;
                break;
            case 747:
                DrawDistance400 = target.As<RadioMenuFlyoutItem>();
                DrawDistance400.Click += OnDrawDistanceMenu;
                break;
            case 748:
                DrawDistance800 = target.As<RadioMenuFlyoutItem>();
                DrawDistance800.Click += OnDrawDistanceMenu;
                break;
            case 749:
                DrawDistanceOther = target.As<RadioMenuFlyoutItem>();
                DrawDistanceOther.Click += OnDrawDistanceMenu;
                break;
            case 750:
                target.As<MenuFlyoutItem>().Click += OnFrameSelection;
                break;
            case 751:
                WireframeMenu = target.As<ToggleMenuFlyoutItem>();
                WireframeMenu.Click += OnWireframeMenu;
                break;
            case 752:
                GameFacesMenu = target.As<ToggleMenuFlyoutItem>();
                GameFacesMenu.Click += OnGameFacesMenu;
                break;
            case 753:
                ProjectIconsMenu = target.As<ToggleMenuFlyoutItem>();
                ProjectIconsMenu.Click += OnProjectIconsMenu;
                break;
            case 754:
                MarkersMenu = target.As<ToggleMenuFlyoutItem>();
                MarkersMenu.Click += OnMarkersMenu;
                break;
            case 755:
                DoorIconsMenu = target.As<ToggleMenuFlyoutItem>();
                DoorIconsMenu.Click += OnDoorIconsMenu;
                break;
            case 756:
                IconRange25 = target.As<RadioMenuFlyoutItem>();
                // Four icon-range radio items (IDs 756–759) share OnIconRangeMenu. The five
                // project icon-range items (IDs 760–764) that follow use a separate handler.
                IconRange25.Click += OnIconRangeMenu;
                break;
            case 757:
                IconRange50 = target.As<RadioMenuFlyoutItem>();
                IconRange50.Click += OnIconRangeMenu;
                break;
            case 758:
                IconRange100 = target.As<RadioMenuFlyoutItem>();
                IconRange100.Click += OnIconRangeMenu;
                break;
            case 759:
                IconRange200 = target.As<RadioMenuFlyoutItem>();
                IconRange200.Click += OnIconRangeMenu;
                break;
            case 760:
                ProjectIconRange10 = target.As<RadioMenuFlyoutItem>();
                ProjectIconRange10.Click += OnProjectIconRangeMenu;
                break;
            case 761:
                ProjectIconRange25 = target.As<RadioMenuFlyoutItem>();
                ProjectIconRange25.Click += OnProjectIconRangeMenu;
                break;
            case 762:
                ProjectIconRange50 = target.As<RadioMenuFlyoutItem>();
                ProjectIconRange50.Click += OnProjectIconRangeMenu;
                break;
            case 763:
                ProjectIconRange75 = target.As<RadioMenuFlyoutItem>();
                ProjectIconRange75.Click += OnProjectIconRangeMenu;
                break;
            case 764:
                ProjectIconRange150 = target.As<RadioMenuFlyoutItem>();
                ProjectIconRange150.Click += OnProjectIconRangeMenu;
                break;
            case 765:
                SelectionBoundsMenu = target.As<ToggleMenuFlyoutItem>();
                SelectionBoundsMenu.Click += OnSelectionBoundsMenu;
                break;
            case 766:
                CollisionMenu = target.As<ToggleMenuFlyoutItem>();
                CollisionMenu.Click += OnCollisionMenu;
                break;
            case 767:
                TrafficMenu = target.As<ToggleMenuFlyoutItem>();
                TrafficMenu.Click += OnTrafficMenu;
                break;
            case 768:
                NavigationMenu = target.As<ToggleMenuFlyoutItem>();
                NavigationMenu.Click += OnNavigationMenu;
                break;
            case 769:
                SectorBoundsMenu = target.As<ToggleMenuFlyoutItem>();
                SectorBoundsMenu.Click += OnSectorBoundsMenu;
                break;
            case 770:
                PlaceholderMenu = target.As<ToggleMenuFlyoutItem>();
                PlaceholderMenu.Click += OnPlaceholderMenu;
                break;
            case 771:
                ShadeMaterial = target.As<RadioMenuFlyoutItem>();
                // Four shading radio items share OnShadingMenu, and all four are stored for
                // comparison with the sender.
                ShadeMaterial.Click += OnShadingMenu;
                break;
            case 772:
                ShadeTinted = target.As<RadioMenuFlyoutItem>();
                ShadeTinted.Click += OnShadingMenu;
                break;
            case 773:
                ShadeClay = target.As<RadioMenuFlyoutItem>();
                ShadeClay.Click += OnShadingMenu;
                break;
            case 774:
                ShadeType = target.As<RadioMenuFlyoutItem>();
                ShadeType.Click += OnShadingMenu;
                break;
            case 775:
                SurfacesMenu = target.As<ToggleMenuFlyoutItem>();
                SurfacesMenu.Click += OnSurfacesMenu;
                break;
            case 776:
                DecalsMenu = target.As<ToggleMenuFlyoutItem>();
                DecalsMenu.Click += OnDecalsMenu;
                break;
            case 777:
            case 778:
            case 779:
            case 780:
            case 781:
                // Five unstored menu items (IDs 777–781) share OnFieldOfViewMenu, so the sender is
                // the only thing that tells them apart.
                target.As<MenuFlyoutItem>().Click += OnFieldOfViewMenu;
                break;
            case 782:
                UndoMenu = target.As<MenuFlyoutItem>();
                // Undo and Redo are the only edit-menu items kept in fields, so they are the only
                // ones code can relabel or disable by name.
                UndoMenu.Click += OnUndo;
                break;
            case 783:
                RedoMenu = target.As<MenuFlyoutItem>();
                RedoMenu.Click += OnRedo;
                break;
            case 784:
                target.As<MenuFlyoutItem>().Click += OnDuplicate;
                break;
            case 785:
                target.As<MenuFlyoutItem>().Click += OnDelete;
                break;
            case 786:
                target.As<MenuFlyoutItem>().Click += OnResetTransform;
                break;
            case 787:
                target.As<MenuFlyoutItem>().Click += OnNewFolder;
                break;
            case 788:
                target.As<MenuFlyoutItem>().Click += OnRenameSelection;
                break;
            case 789:
                target.As<MenuFlyoutItem>().Click += OnDropToGround;
                break;
            case 790:
                target.As<MenuFlyoutItem>().Click += OnCopy;
                break;
            case 791:
                target.As<MenuFlyoutItem>().Click += OnPaste;
                break;
            case 792:
                target.As<MenuFlyoutItem>().Click += OnPasteHere;
                break;
            case 793:
                target.As<MenuFlyoutItem>().Click += OnSavePrefab;
                break;
            case 794:
                target.As<MenuFlyoutItem>().Click += OnHideSelection;
                break;
            case 795:
                target.As<MenuFlyoutItem>().Click += OnIsolateSelection;
                break;
            case 796:
                target.As<MenuFlyoutItem>().Click += OnRevealAll;
                break;
            case 797:
                target.As<MenuFlyoutItem>().Click += OnLockSelection;
                break;
            case 798:
                target.As<MenuFlyoutItem>().Click += OnUnlockAll;
                break;
            case 799:
                target.As<MenuFlyoutItem>().Click += OnDeselect;
                break;
            case 800:
                AlignPlacedMenu = target.As<ToggleMenuFlyoutItem>();
                AlignPlacedMenu.Click += OnAlignPlacedMenu;
                break;
            case 801:
                BlenderKeysMenu = target.As<ToggleMenuFlyoutItem>();
                BlenderKeysMenu.Click += OnBlenderKeysMenu;
                break;
            case 802:
            case 803:
            case 804:
            case 805:
            case 806:
            case 807:
            case 808:
            case 809:
            case 810:
                // Nine unstored items (IDs 802–810) share OnAlignMenu and three (IDs 811–813)
                // share OnDistributeMenu. Each handler learns which item was chosen only from its
                // sender.
                target.As<MenuFlyoutItem>().Click += OnAlignMenu;
                break;
            case 811:
            case 812:
            case 813:
                target.As<MenuFlyoutItem>().Click += OnDistributeMenu;
                break;
            case 814:
                target.As<MenuFlyoutItem>().Click += OnShowArrange;
                break;
            case 815:
                target.As<MenuFlyoutItem>().Click += OnShowHome;
                break;
            case 816:
                target.As<MenuFlyoutItem>().Click += OnNewProject;
                break;
            case 817:
                target.As<MenuFlyoutItem>().Click += OnOpenProject;
                break;
            case 818:
                RecentMenu = target.As<MenuFlyoutSubItem>();
                break;
            case 819:
                target.As<MenuFlyoutItem>().Click += OnSaveProject;
                break;
            case 820:
                target.As<MenuFlyoutItem>().Click += OnSaveProjectAs;
                break;
            case 821:
                target.As<MenuFlyoutItem>().Click += OnSaveToCloud;
                break;
            case 822:
                target.As<MenuFlyoutItem>().Click += OnOpenFromCloud;
                break;
            case 823:
                target.As<MenuFlyoutItem>().Click += OnExport;
                break;
            case 824:
                target.As<MenuFlyoutItem>().Click += OnExportOpen77;
                break;
            case 825:
                target.As<MenuFlyoutItem>().Click += OnExportWorldBuilder;
                break;
            case 826:
                target.As<MenuFlyoutItem>().Click += OnInstall;
                break;
            case 827:
                target.As<MenuFlyoutItem>().Click += OnRemoveMod;
                break;
            case 828:
                target.As<MenuFlyoutItem>().Click += OnRecover;
                break;
            case 829:
                target.As<MenuFlyoutItem>().Click += OnBrowseGame;
                break;
            case 830:
                target.As<MenuFlyoutItem>().Click += OnExit;
                break;
            case 831:
                target.As<MenuFlyoutItem>().Click += OnImportWorldBuilder;
                break;
            case 832:
                target.As<MenuFlyoutItem>().Click += OnImportMod;
                break;
            case 833:
                target.As<MenuFlyoutItem>().Click += OnImportFolder;
                break;
        }
        // The flag is set after the switch on every call, including for IDs that match no case. It
        // records only that Connect has run, not which element arrived.
        _contentLoaded = true;
    }
}
