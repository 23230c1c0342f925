/*
 * Builds a custom AutoCAD ribbon tab whose buttons drive the plugin singleton. It keeps each
 * button's enabled state, image and tooltip in step with the sync state and camera flags pushed in
 * through Update, UIState, CameraSync and CameraSyncAvailable. The tab is built as soon as the
 * ribbon exists, either in the constructor or from the ItemInitialized event. It is rebuilt when
 * WSCURRENT changes and the tab has gone. All buttons share one pair of handlers, ExecuteButton
 * and CanExecuteButton, which recover the command from a button Id holding the enum value as a
 * decimal string. A Windows toast about a newer plugin is prepared in the constructor and shown on
 * the first OnIdle call or from the About button; the remaining public methods show modal message
 * boxes.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.Windows;
using LiveSyncNET;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace LiveSyncForAutoCAD
{
  internal class PluginUI
  {
    #region Structs

    /// <summary>
    /// Each member's integer value becomes a button Id in CreateRibbonButton, and ExecuteButton and
    /// CanExecuteButton convert it back, so Unknown is 0, About is 1 and Export is 7.
    /// </summary>
    public enum RibbonCommand
    {
      Unknown,
      About,
      Start,
      Stop,
      Camera,
      Status,
      Settings,
      Export
    }

    /// <summary>
    /// Minimal ICommand adapter forwarding to two delegates; ExecuteButton and CanExecuteButton
    /// treat the parameter as the clicked RibbonButton and ignore anything else.
    /// </summary>
    private class RelayCommand
      : ICommand
    {
      private readonly Action<object> execute;
      private readonly Predicate<object> canExecute;

      public RelayCommand(Action<object> execute, Predicate<object> canExecute)
      {
        this.execute = execute;
        this.canExecute = canExecute;
      }

      /// <summary>
      /// Routing through WPF's CommandManager.RequerySuggested makes the ribbon re-ask CanExecute
      /// on input and focus changes, so Settings and Export follow uiState even between explicit
      /// UpdateButtons calls.
      /// </summary>
      public event EventHandler CanExecuteChanged
      {
        add { CommandManager.RequerySuggested += value; }
        remove { CommandManager.RequerySuggested -= value; }
      }

      public void Execute(object parameter)
      {
        this.execute(parameter);
      }

      public bool CanExecute(object parameter)
      {
        return this.canExecute(parameter);
      }
    }

    #endregion

    #region Attributes

    protected RibbonTab lorderoTab = null;
    protected RibbonButton buttonAbout = null;
    protected RibbonButton buttonStart = null;
    protected RibbonButton buttonStop = null;
    protected RibbonButton buttonCamera = null;
    protected RibbonButton buttonStatus = null;
    protected RibbonButton buttonSettings = null;
    protected RibbonButton buttonExport = null;
    protected RibbonPanel panelLive = null;

    /// <summary>
    /// Empty until ExportLorderoLogo fills it with the common-data subfolder; ButtonSetToolTip
    /// resolves tooltip video names against it.
    /// </summary>
    protected string assetsFolder = "";

    /// <summary>
    /// Last pushed values; the setters and Update compare against them so the ribbon is redrawn
    /// only on a real change, and uiState starts at Stop so a fresh tab shows the stopped layout.
    /// </summary>
    protected bool cameraSyncState = false;
    protected bool cameraSyncAvailable = false;
    protected LiveSyncState uiState = LiveSyncState.Stop;

    protected LiveSyncWinToast winToast = null;
    /// <summary>
    /// One-shot flag consumed by OnIdle, so the update toast is offered there at most once per
    /// instance however often idle fires.
    /// </summary>
    protected bool showToastIfNeeded = true;

    #endregion

    #region Constructor

    public PluginUI()
    {
      // The ribbon may not exist yet when the plugin loads; building is then deferred to
      // onMainRibbonInitialized, which unsubscribes itself once it has succeeded.
      if (ComponentManager.Ribbon == null)
        ComponentManager.ItemInitialized += onMainRibbonInitialized;
      else
        CreateRibbon();

      // Watching system variables lets a workspace switch that removes the custom tab trigger a
      // rebuild.
      Autodesk.AutoCAD.ApplicationServices.Core.Application.SystemVariableChanged += new SystemVariableChangedEventHandler(onSystemVariableChanged);

      // A toast object is created only when a newer plugin is reported and the process has a
      // non-empty AppUserModelID; otherwise winToast stays null and ShowToast does nothing.
      if (LorderoPlugin.IsNewerPluginAvailable)
      {
        string aumid = LiveSyncWinToast.GetCurrentProcessAUMID();
        if (aumid != null && aumid.Length > 0)
        {
          winToast = new LiveSyncWinToast("Lordero LiveSync for AutoCAD", false);
          winToast.ToastEvent += WinToast_ToastEvent;
        }
      }
    }

    #endregion

    #region Destructor

    /// <summary>
    /// Detaches the toast handler before hiding the toasts, so no event arrives at this instance
    /// while or after winToast is cleared.
    /// </summary>
    public void Terminate()
    {
      if (winToast != null)
      {
        winToast.ToastEvent -= WinToast_ToastEvent;
        winToast.HideAll();
        winToast = null;
      }
    }

    #endregion

    public void OnIdle()
    {
      // The flag is cleared before the version check, so later calls return at once even when no
      // newer plugin exists.
      if (showToastIfNeeded)
      {
        showToastIfNeeded = false;
        if (LorderoPlugin.IsNewerPluginAvailable)
          ShowToast();
      }
    }

    /// <summary>
    /// Constructs the LiveSync tab of Autodesk.
    /// </summary>
    public void CreateRibbon()
    {
      if (Autodesk.Windows.ComponentManager.Ribbon == null)
        return;


      // Check if the Lordero® tab exists already.
      // This can happened when the 'WSCURRENT' variable is set to something different from Drawing.
      if (Autodesk.Windows.ComponentManager.Ribbon.FindTab("LORDERO_LIVESYNC_TAB_ID") != null)
        return;

      lorderoTab = new RibbonTab
      {
        Title = "Lordero®",
        Id = "LORDERO_LIVESYNC_TAB_ID"
      };

      // The tab must be added before the panels so CreateRibbonPanel can append to
      // lorderoTab.Panels; buttons must exist before InitStaticButtons and UpdateButtons use them.
      Autodesk.Windows.ComponentManager.Ribbon.Tabs.Add(lorderoTab);

      // About uses a notification variant of its icon whenever a newer plugin is reported.
      Bitmap aboutNotificationImage = LorderoPlugin.IsNewerPluginAvailable ? Properties.Resources.about_notification : Properties.Resources.about;
      buttonAbout = CreateRibbonButton("About", RibbonCommand.About, aboutNotificationImage);
      buttonStart = CreateRibbonButton("Start", RibbonCommand.Start, Properties.Resources.play);
      buttonStop = CreateRibbonButton("Stop", RibbonCommand.Stop, Properties.Resources.stop);
      buttonCamera = CreateRibbonButton("Camera Sync", RibbonCommand.Camera, Properties.Resources.camera_start);
      // The status button has an empty title and ExecuteButton has no case for it, so clicking it
      // does nothing; it reports state only through its image and tooltip.
      buttonStatus = CreateRibbonButton("", RibbonCommand.Status, Properties.Resources.status_inactive);
      buttonSettings = CreateRibbonButton("Settings", RibbonCommand.Settings, Properties.Resources.settings);
      buttonExport = CreateRibbonButton("Export", RibbonCommand.Export, Properties.Resources.export);

      RibbonPanelSource aboutGroup = CreateRibbonPanel("Help");
      aboutGroup.Items.Add(buttonAbout);

      RibbonPanelSource liveSyncGroup = CreateRibbonPanel("LiveSync");
      liveSyncGroup.Items.Add(buttonStart);
      liveSyncGroup.Items.Add(buttonStop);
      liveSyncGroup.Items.Add(buttonCamera);
      liveSyncGroup.Items.Add(buttonStatus);
      liveSyncGroup.Items.Add(buttonSettings);

      RibbonPanelSource exportGroup = CreateRibbonPanel("Export");
      exportGroup.Items.Add(buttonExport);

      // Static tooltips are set once here, then UpdateButtons applies the state-dependent images
      // and tooltips for the current uiState.
      InitStaticButtons();

      lorderoTab.IsActive = true;
      UpdateButtons();
    }

    /// <summary>
    /// Forces the Lordero® tab visibility when the tab exists.
    /// </summary>
    public void ShowRibbon()
    {
      if (Autodesk.Windows.ComponentManager.Ribbon == null)
        return;

      // A tab removed by a workspace change is rebuilt through CreateRibbon; an existing one is
      // only unhidden and selected.
      RibbonTab ribbon = Autodesk.Windows.ComponentManager.Ribbon.FindTab("LORDERO_LIVESYNC_TAB_ID");
      if (ribbon == null)
        CreateRibbon();
      else
      {
        ribbon.IsVisible = true;
        ribbon.IsActive = true;
      }
    }

    /// <summary>
    /// Updates the UI state and selected buttons.
    /// </summary>
    /// <param name="state">LiveSync state.</param>
    /// <param name="cameraSync">Is camera synchronization active?</param>
    /// <param name="cameraAvailable">Is camera synchronization available?</param>
    public void Update(LiveSyncState state, Boolean cameraSync, Boolean cameraAvailable)
    {
      // Camera flags are applied before the state, so UpdateButtons, which also redraws the
      // camera, has the final word; e.g. Update(Play, true, true) from Stop first draws a disabled
      // start icon, then UpdateButtons redraws it enabled with the stop icon.
      if ( (cameraSyncState != cameraSync) || (cameraSyncAvailable != cameraAvailable) )
      {
        cameraSyncState = cameraSync;
        cameraSyncAvailable = cameraAvailable;
        UpdateCameraButton();
      }

      // A state change alone still refreshes the camera button, because UpdateButtons calls
      // UpdateCameraButton first.
      if (uiState != state)
      {
        uiState = state;
        UpdateButtons();
      }
    }

    /// <summary>
    /// Sets the camera sync value.
    /// </summary>
    public Boolean CameraSync
    {
      // Write-only; UpdateButtons writes false here whenever the state falls back to stopped,
      // which redraws the camera button only if sync had been on.
      set
      {
        if (cameraSyncState != value)
        {
          cameraSyncState = value;
          UpdateCameraButton();
        }
      }
    }

    /// <summary>
    /// Sets the camera sync available state.
    /// </summary>
    public Boolean CameraSyncAvailable
    {
      set
      {
        if (cameraSyncAvailable != value)
        {
          cameraSyncAvailable = value;
          UpdateCameraButton();
        }
      }
    }

    /// <summary>
    /// Gets / Sets the plugin state.
    /// </summary>
    public LiveSyncState UIState
    {
      get => uiState;
      set
      {
        // Reassigning the current state is ignored; only a change reaches UpdateButtons.
        if (uiState != value)
        {
          uiState = value;
          UpdateButtons();
        }
      }
    }

    private void ShowToast()
    {
      // Earlier toasts are hidden first so repeated About clicks leave one notification on screen.
      if (winToast != null)
      {
        winToast.HideAll();

        // The single action uses protocol activation, so pressing it opens the download address
        // through the system rather than through WinToast_ToastEvent.
        var actions = new List<ToastAction>
        {
          new ToastAction("Click to download", LorderoPlugin.URL_PUGIN_DOWNLOAD, ToastActionActivationType.Protocol)
        };

        // The logo path is empty if ExportLorderoLogo failed, and is passed on as it is.
        string logo = ExportLorderoLogo();
        winToast.ShowNotifcation(
          "New LiveSync For AutoCAD version available!",
          "Bugfixes and stability improvements",
          logo, "", actions);
      }
    }

    private void WinToast_ToastEvent(ToastNotificationEvent ev)
    {
      // Only a click on the toast body, reported as Activated with empty arguments, opens the
      // download address here; every other event type just falls through to hiding.
      switch (ev.type)
      {
        default: /* Failed, there is a problem */
          break;
        case ToastNotificationEventType.Activated:
          if (ev.arguments == "")
          {
            // On Click actions
            ProcessStartInfo psi = new ProcessStartInfo
            {
              FileName = LorderoPlugin.URL_PUGIN_DOWNLOAD,
              UseShellExecute = true
            };
            // UseShellExecute makes the shell open the address with its default handler instead of
            // trying to run it as a program.
            Process.Start(psi);
          }
          break;
        case ToastNotificationEventType.ActionInput: /* handle arguments from actions without text box or onclick */
          break;
        case ToastNotificationEventType.ActionButton: /* Action buttons but this will be superseeded by onClick */
          break;
        case ToastNotificationEventType.Dismiss:  /* User dismissed, either cross or  USER_CANCELLED return value */
          break;
      }
      // Every event, dismissals and failures included, ends by hiding all toasts of this object.
      if (winToast != null)
        winToast.HideAll();
    }

    private string ExportLorderoLogo()
    {
      // Stays empty if any step throws, which ShowToast passes on as "no logo".
      string logoFileName = "";
      try
      {
        // Each call rebuilds assetsFolder from the common application data folder plus two
        // subfolders, creating any that are missing; a failure part-way leaves assetsFolder
        // holding the partial path.
        assetsFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        assetsFolder = Path.Combine(assetsFolder, "LiveSync");
        // Make sure our directories exist
        if (!Directory.Exists(assetsFolder))
          Directory.CreateDirectory(assetsFolder);
        assetsFolder = Path.Combine(assetsFolder, "Common");
        if (!Directory.Exists(assetsFolder))
          Directory.CreateDirectory(assetsFolder);
        logoFileName = Path.Combine(assetsFolder, "lordero_logo.png");
        // The logo resource is written only when the file is missing, so later calls reuse it.
        if (!File.Exists(logoFileName))
          Properties.Resources.logo.Save(Path.Combine(assetsFolder, "lordero_logo.png"), System.Drawing.Imaging.ImageFormat.Png);
      }
      catch (Exception)
      {
        logoFileName = "";
      }

      return logoFileName;
    }


    #region Ribbon callback

    private void ExecuteButton(object parameter)
    {
      RibbonButton btn = parameter as RibbonButton;
      if (btn == null)
        return;

      // The Id holds the enum value as text, so "4" maps back to Camera; all buttons built by
      // CreateRibbonButton carry numeric Ids.
      RibbonCommand cmd = (RibbonCommand)Convert.ToInt32(btn.Id);
      switch (cmd)
      {
        case RibbonCommand.About:
          ShowAbout();
          break;
        // The same Start call is sent whether the button currently reads Play, Pause or Resume.
        case RibbonCommand.Start:
          LorderoPlugin.Instance.Start();
          break;
        case RibbonCommand.Stop:
          LorderoPlugin.Instance.Stop();
          break;
        case RibbonCommand.Camera:
          // Toggles the plugin's own flag; this class's cameraSyncState is not touched here.
          LorderoPlugin.Instance.CameraSync = !LorderoPlugin.Instance.CameraSync;
          break;
        case RibbonCommand.Settings:
          ShowSettings();
          break;
        case RibbonCommand.Export:
          SaveAsCollada();
          break;
      }
    }

    /// <summary>
    /// Returns false for anything that is not a RibbonButton, which keeps the ribbon from running
    /// the command.
    /// </summary>
    private bool CanExecuteButton(object parameter)
    {
      RibbonButton btn = parameter as RibbonButton;
      if (btn == null)
        return false;

      RibbonCommand cmd = (RibbonCommand)Convert.ToInt32(btn.Id);
      switch (cmd)
      {
        // Settings and Export are usable only while stopped; every other command, including Status
        // and Unknown, reports true.
        case RibbonCommand.Settings:
          return uiState == LiveSyncState.Stop;
        case RibbonCommand.Export:
          return uiState == LiveSyncState.Stop;
      }
      return true;
    }

    /// <summary>
    /// Shows the about dialog.
    /// </summary>
    public void ShowAbout()
    {
      // The update toast is shown before the modal About dialog, since ShowDialog blocks until the
      // dialog closes.
      ShowToast();
      DialogAbout dlg = new DialogAbout();
      dlg.ShowDialog();
    }

    /// <summary>
    /// Shows the settings dialog.
    /// </summary>
    public void ShowSettings(bool advanced = false)
    {
      // F5 or F6 held at click time, or advanced set by the caller, opens the extended settings
      // dialog; otherwise the normal one.
      if (Keyboard.IsKeyDown(Key.F5) ||
          Keyboard.IsKeyDown(Key.F6) ||
          advanced)
      {
        DialogOptionsLiveEx dlg = new DialogOptionsLiveEx();
        dlg.ShowDialog();
      }
      else
      {
        DialogOptionsLive dlg = new DialogOptionsLive();
        dlg.ShowDialog();
      }
    }

    /// <summary>
    /// Saves the active 3D view as a Collada file.
    /// </summary>
    public void SaveAsCollada()
    {
      // Same F5/F6 check as ShowSettings, passed on as the export's advanced flag together with a
      // null first argument.
      Boolean advance = Keyboard.IsKeyDown(Key.F5) || Keyboard.IsKeyDown(Key.F6);
      LorderoPlugin.Instance.SaveAsCollada(null, advance);
    }
    #endregion

    #region Dialogs
    /// <summary>
    /// Modal error box with OK only, naming the file given by the caller; the method returns after
    /// the user closes it.
    /// </summary>
    public void ShowConnectionExist(string fileName)
    {
      string Title = "Lordero LiveSync - File already open";
      MessageBox.Show($"Cannot start the LiveSync connection.\n\n" +
                      $"File \"{fileName}\" is being used by another instance of Revit."+
                      $"\n\nSave the file with a different name or stop other connections.",
                      Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
    }

    /// <summary>
    /// Information box with OK only; nothing is returned.
    /// </summary>
    public void ShowSaveFirst()
    {
      string Title = "Lordero LiveSync - Save project first";
      MessageBox.Show("Please save your project before starting Lordero LiveSync.",
                      Title, MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    public void ShowSelectView()
    {
      string Title = "Lordero LiveSync - Select 3D view";
      MessageBox.Show("Please select a 3D view before starting Lordero LiveSync.",
                      Title, MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// Information box with OK only, shown when sync is refused inside the block editor.
    /// </summary>
    public void ShowBlockEdit()
    {
      string Title = "Lordero LiveSync - Block Editor";
      MessageBox.Show("LiveSync cannot work in Block Editor,\n" +
                      "close current block and try again.",
                      Title, MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// Error box with OK only; nothing is returned.
    /// </summary>
    public void ShowHosts()
    {
      string Title = "Lordero LiveSync - Host file hacked";
      MessageBox.Show("LiveSync will not work on your computer.\n",            
                      Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
    }

    public Boolean ShowLorderoTrial()
    {
      string Title = "Lordero LiveSync - Newer Lordero version required";
      // Asks a Yes/No question naming the minimum required version from PluginConfig.
      DialogResult dResult = MessageBox.Show($"You need to have Lordero {PluginConfig.MIN_REQ_LORDERO_VERSION} or newer" +
                                             " to start LiveSync.\n" +
                                             "Are you interested in learning more about the current version of Lordero?",
                                             Title, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
      // True only when the user answers Yes; closing the box otherwise counts as No.
      return dResult == DialogResult.Yes;
    }

    public Boolean ShowLorderoStart(bool startLordero)
    {
      Boolean res = false;

      // With startLordero the user is asked and the answer is returned; without it only an
      // informational box appears and the result is always false.
      if (startLordero)
      {
        string Title = "Lordero LiveSync - Lordero is not running";
        DialogResult dResult = MessageBox.Show($"Lordero {PluginConfig.MIN_REQ_LORDERO_VERSION} or newer is not running.\n" +
                                               "Would you like to start Lordero now?",
                                               Title, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        res = dResult == DialogResult.Yes;
      }
      else
      {
        string Title = "Lordero LiveSync - Lordero is not running";
        MessageBox.Show($"Lordero {PluginConfig.MIN_REQ_LORDERO_VERSION} or newer is not running.\n" +
                        $"Please close your current version and start Lordero {PluginConfig.MIN_REQ_LORDERO_VERSION} or newer.",
                        Title, MessageBoxButtons.OK, MessageBoxIcon.Information);
        res = false;
      }

      return res;
    }
    #endregion

    #region UI functions
    /// <summary>
    /// Updates the camera status button.
    /// </summary>
    private void UpdateCameraButton()
    {
      // Does nothing before the ribbon is built, so the setters may run earlier; the stored flags
      // are applied later when CreateRibbon calls UpdateButtons.
      if (buttonCamera == null)
        return;

      // Enabled only while playing and available: Play with availability gives enabled, while
      // Pause, Stop or no availability gives disabled.
      buttonCamera.IsEnabled = uiState == LiveSyncState.Play && cameraSyncAvailable;

      if (cameraSyncAvailable)
      {
        // Reads the IsEnabled value set above, so the stop icon shows only when sync is on and the
        // button is usable; paused with sync on shows the start icon.
        if ((cameraSyncState) && buttonCamera.IsEnabled)
        {
          ButtonSetImage(buttonCamera, Properties.Resources.camera_stop);
          ButtonSetToolTip(buttonCamera, "Stop camera synchronization", Properties.Resources.TTContentCameraStop, Properties.Resources.TTContentCameraStopEx, null, "", LorderoPlugin.URL_PUGIN_SUPPORT);
        }
        else
        {
          ButtonSetImage(buttonCamera, Properties.Resources.camera_start);
          ButtonSetToolTip(buttonCamera, "Start camera synchronization", Properties.Resources.TTContentCameraStart, Properties.Resources.TTContentCameraStartEx, null, "", LorderoPlugin.URL_PUGIN_SUPPORT);
        }
      }
      else
      {
        // Unavailable camera gets the idle icon; its tooltip explains the non-perspective view
        // only while playing, and otherwise offers to start sync.
        ButtonSetImage(buttonCamera, Properties.Resources.camera_iddle);
        if (uiState == LiveSyncState.Play)
          ButtonSetToolTip(buttonCamera, "Camera cannot be synchronized in a non-perspective view", Properties.Resources.TTContentCameraIddle, Properties.Resources.TTContentCameraIddleEx, null, "", LorderoPlugin.URL_PUGIN_SUPPORT);
        else
          ButtonSetToolTip(buttonCamera, "Start camera synchronization", Properties.Resources.TTContentCameraStart, Properties.Resources.TTContentCameraStartEx, null, "", LorderoPlugin.URL_PUGIN_SUPPORT);
      }
    }

    /// <summary>
    /// Updates the buttons and status icon.
    /// </summary>
    private void UpdateButtons()
    {
      // The camera button is drawn first; each branch below then resets its IsEnabled, which
      // matches UpdateCameraButton while playing and is false otherwise.
      UpdateCameraButton();

      // Without a ribbon (not built yet, or a host that has none) there are no buttons to update.
      if (buttonStart == null)
        return;

      // Start acts as a three-way toggle: Play shows Pause, Pause shows Resume, and every other
      // state shows Play, all sending the same Start command.
      switch (uiState)
      {
        // While running, Stop is enabled and Settings and Export are locked, matching
        // CanExecuteButton.
        case LiveSyncState.Play:
          buttonStop.IsEnabled = true;
          buttonSettings.IsEnabled = false;
          buttonExport.IsEnabled = false;
          if (buttonCamera != null)
            buttonCamera.IsEnabled = cameraSyncAvailable;
          buttonStart.Text = "Pause";
          ButtonSetImage(buttonStart, Properties.Resources.pause);
          ButtonSetToolTip(buttonStart, "Pause LiveSync", Properties.Resources.TTContentPause, Properties.Resources.TTContentPauseEx, null, "", LorderoPlugin.URL_PUGIN_SUPPORT);

          ButtonSetImage(buttonStatus, Properties.Resources.status_active);
          ButtonSetToolTip(buttonStatus, "Status: LiveSync running", Properties.Resources.TTContentStatus, Properties.Resources.TTContentStatusEx, null, "", LorderoPlugin.URL_PUGIN_SUPPORT);
          break;
        // Paused keeps the running lock on Settings and Export but disables the camera button
        // regardless of availability.
        case LiveSyncState.Pause:
          buttonStop.IsEnabled = true;
          buttonSettings.IsEnabled = false;
          buttonExport.IsEnabled = false;
          if (buttonCamera != null)
            buttonCamera.IsEnabled = false;
          buttonStart.Text = "Resume";
          ButtonSetImage(buttonStart, Properties.Resources.play);
          ButtonSetToolTip(buttonStart, "Resume LiveSync", Properties.Resources.TTContentResume, Properties.Resources.TTContentResumeEx, null, "", LorderoPlugin.URL_PUGIN_SUPPORT);

          ButtonSetImage(buttonStatus, Properties.Resources.status_paused);
          ButtonSetToolTip(buttonStatus, "Status: LiveSync paused", Properties.Resources.TTContentStatus, Properties.Resources.TTContentStatusEx, null, "", LorderoPlugin.URL_PUGIN_SUPPORT);
          break;
        // Covers Stop and any other state: Stop disabled, Settings and Export enabled.
        default:
          buttonStop.IsEnabled = false;
          buttonSettings.IsEnabled = true;
          buttonExport.IsEnabled = true;
          if (buttonCamera != null)
            buttonCamera.IsEnabled = false;
          buttonStart.Text = "Play";
          ButtonSetImage(buttonStart, Properties.Resources.play);
          ButtonSetToolTip(buttonStart, "Start LiveSync", Properties.Resources.TTContentStart, Properties.Resources.TTContentStartEx, null, "", LorderoPlugin.URL_PUGIN_SUPPORT);

          ButtonSetImage(buttonStatus, Properties.Resources.status_inactive);
          ButtonSetToolTip(buttonStatus, "Status: LiveSync stopped", Properties.Resources.TTContentStatus, Properties.Resources.TTContentStatusEx, null, "", LorderoPlugin.URL_PUGIN_SUPPORT);

          // Stopping always clears camera sync; through the setter this redraws the camera button
          // only if it had been on.
          CameraSync = false;
          break;
      }
    }

    #endregion

    #region Event callbacks
    /// <summary>
    /// Creates the ribbon tab when the ribbon is created.
    /// </summary>
    /// <param name="sender">Event sender.</param>
    /// <param name="e">Event arguments.</param>
    private void onMainRibbonInitialized(object sender, RibbonItemEventArgs e)
    {
      // ItemInitialized fires for many ribbon items, so the handler stays subscribed until the
      // ribbon itself exists and the tab has been built.
      if (ComponentManager.Ribbon != null)
      {
        CreateRibbon();
        ComponentManager.ItemInitialized -= onMainRibbonInitialized;
      }
    }

    /// <summary>
    /// Any change of WSCURRENT, compared case-insensitively, calls CreateRibbon, which returns
    /// early while the tab still exists, so only a removed tab is rebuilt.
    /// </summary>
    private void onSystemVariableChanged(object sender, SystemVariableChangedEventArgs e)
    {
      // Note: This event is triggered very frequently (related to ribbon), so it requires
      // special attention. The options are:
      // a) peform minimal actions here or
      // b) Improve this to avoid triggering unnecessarily.

      // When the 'WSCURRENT' variable changes to something different from Drawing, this removes the Lordero® tab.
      // This happens when the ribbon variables are updated, e.g., the Mechanical workspace is activated.
      if (e.Name.ToLowerInvariant() == "wscurrent")
        CreateRibbon();
    }
    #endregion

    #region Helpers

    /// <summary>
    /// Creates a ribbon button that call the command that is sent as parameter.
    /// </summary>
    /// <param name="title">Button title.</param>
    /// <param name="cmd">Command to call.</param>
    /// <param name="smallImage">Image for small size.</param>
    /// <param name="largeImage">Image for large size.</param>
    /// <returns>Ribbon button.</returns>
    private RibbonButton CreateRibbonButton(String title, RibbonCommand cmd, Bitmap smallImage, Bitmap largeImage = null)
    {
      // Without a separate large image both sizes use the small one.
      if (largeImage == null)
        largeImage = smallImage;

      RibbonButton button = new RibbonButton();
      // The enum value is stored as its decimal text, e.g. RibbonCommand.Export becomes "7", which
      // ExecuteButton parses back.
      button.Id = ((Int32)cmd).ToString();
      button.Text = title;
      // Only the image is drawn; the button's Text is still updated by UpdateButtons.
      button.ShowText = false;
      button.ShowImage = true;
      button.Image = GetResourceBitmap(smallImage);
      button.LargeImage = GetResourceBitmap(largeImage);
      button.Orientation = System.Windows.Controls.Orientation.Horizontal;
      button.Size = RibbonItemSize.Large;

      // Every button shares the same two handlers; the command is told apart only through the
      // button Id.
      button.CommandHandler = new RelayCommand(parameter => { ExecuteButton(parameter); }, canExecute => { return CanExecuteButton(canExecute); });
      return button;
    }

    /// <summary>
    /// Creates a ribbon panel.
    /// </summary>
    /// <param name="title">Panel title.</param>
    /// <returns>Ribbon panel source.</returns>
    private RibbonPanelSource CreateRibbonPanel(String title)
    {
      RibbonPanelSource panelSource = new RibbonPanelSource();
      panelSource.Title = title;

      RibbonPanel panel = new RibbonPanel();
      panel.Source = panelSource;
      // Needs lorderoTab to be set, so panels can only be created after CreateRibbon has built the
      // tab.
      lorderoTab.Panels.Add(panel);
      return panelSource;
    }

    /// <summary>
    /// Gets the resource image.
    /// </summary>
    /// <param name="image">Image.</param>
    /// <returns>BitmapImage.</returns>
    private BitmapImage GetResourceBitmap(Bitmap image)
    {
      // A null image yields null, which leaves the WPF image property empty.
      if (image == null)
        return null;

      // The GDI+ bitmap is re-encoded as PNG into memory so WPF can decode it into the BitmapImage
      // the ribbon needs.
      MemoryStream ms = new MemoryStream();
      image.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
      BitmapImage bitmap = new BitmapImage();
      bitmap.BeginInit();
      bitmap.StreamSource = ms;
      bitmap.EndInit();
      return bitmap;
    }

    /// <summary>
    /// Change the button image.
    /// </summary>
    /// <param name="button">Button.</param>
    /// <param name="largeImage">Large image.</param>
    /// <param name="image">Image.</param>
    private void ButtonSetImage(RibbonButton button, Bitmap largeImage, Bitmap image = null)
    {
      if (button == null)
        return;

      // The large image is replaced only when one is given, and the small image falls back to it;
      // with both null the button keeps its images.
      if (largeImage != null)
        button.LargeImage = GetResourceBitmap(largeImage);

      if (image == null)
        image = largeImage;

      if (image != null)
        button.Image = GetResourceBitmap(image);
    }

    private void ButtonSetToolTip(RibbonItem item, string title, string content, string contentEx, Bitmap image, String video, string helpUri)
    {
      // Empty strings become null so the tooltip gets no blank content or expanded section.
      RibbonToolTip rTT = new RibbonToolTip
      {
        Title = title,
        Content = content == "" ? null : content,
        ExpandedContent = contentEx == "" ? null : contentEx
      };
      // An expanded image is added only when one is given; every caller here passes null.
      if (image != null)
        rTT.ExpandedImage = GetResourceBitmap(image);

      // Video is resolved relative to assetsFolder, which stays empty until ExportLorderoLogo has
      // run.
      if ((video != null) && (video != "") && File.Exists(Path.Combine(assetsFolder, video)))
      {
        rTT.ExpandedVideo = new System.Uri(Path.Combine(assetsFolder, video));
      }

      // Replaces the item's whole tooltip, so each call must pass every part it wants shown.
      item.ToolTip = rTT;

      // An empty or null helpUri leaves the item's existing HelpSource unchanged.
      if ((helpUri != null) && (helpUri != ""))
        item.HelpSource = new Uri(helpUri);
    }

    /// <summary>
    /// Sets the ribbon properties for static buttons.
    /// </summary>
    private void InitStaticButtons()
    {
      // The About title carries the assembly build version and gets a suffix and different content
      // when a newer plugin is reported; the other tooltips here never depend on state.
      if (LorderoPlugin.IsNewerPluginAvailable)
        ButtonSetToolTip(
          buttonAbout,
          "About Lordero LiveSync for Autodesk® AutoCAD® v" + LorderoPlugin.AssemblyBuildVersion + "- a newer version is available!",
            Properties.Resources.TTContentAboutNewerVersion,
            Properties.Resources.TTContentAboutNewerVersionEx,
            null, "", LorderoPlugin.URL_PUGIN_SUPPORT
        );
      else
        ButtonSetToolTip(
          buttonAbout,
          "About Lordero LiveSync for Autodesk® AutoCAD® v" + LorderoPlugin.AssemblyBuildVersion,
          Properties.Resources.TTContentAbout,
          Properties.Resources.TTContentAboutEx,
          null, "", LorderoPlugin.URL_PUGIN_SUPPORT
        );
      ButtonSetToolTip(buttonStop, "Stop LiveSync", Properties.Resources.TTContentStop, Properties.Resources.TTContentStopEx, null, "", LorderoPlugin.URL_PUGIN_SUPPORT);
      ButtonSetToolTip(buttonSettings, "LiveSync Settings", Properties.Resources.TTContentSettings, Properties.Resources.TTContentSettingsEx, null, "", LorderoPlugin.URL_PUGIN_SUPPORT);
      ButtonSetToolTip(buttonExport, "Export as COLLADA file", Properties.Resources.TTContentExport, Properties.Resources.TTContentExportEx, null, "", LorderoPlugin.URL_PUGIN_SUPPORT);
    }
    #endregion
  }
}
