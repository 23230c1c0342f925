/*
 * Connects the active AutoCAD drawing to an external viewer through LiveDocument sessions, and
 * also exports drawings to COLLADA (.dae) files. AutoCAD creates LorderoPlugin as an extension
 * application; Initialize builds the PluginUI and hooks application and document events, and
 * Terminate removes them. Start, Pause, Resume and Stop act on a dictionary of sessions keyed by
 * each document's hash code, while the Idle handler pushes updates for every valid session and the
 * view-updated handler drives camera sync. The LiveSync command in LorderoPluginCommands reads a
 * keyword and routes it through the static Instance, so the plugin must be loaded before the
 * command runs.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Reflection;
using System.Diagnostics;
using System.Collections.Generic;

using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Internal;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsSystem;

using appSvcs = Autodesk.AutoCAD.ApplicationServices;
using acAeUtils = Autodesk.AutoCAD.Internal.AcAeUtilities;
using wf = System.Windows.Forms;

using LiveSyncNET;


namespace LiveSyncForAutoCAD
{
    /// <summary>
    /// Holds the session dictionary, the UI and the shared static flags; the constructor publishes
    /// the object through Instance, which the command class depends on.
    /// </summary>
    public class LorderoPlugin : IExtensionApplication
    {
        /// <summary>
        /// Static backing flag written only by UpdateSystemVariables from the BLOCKEDITOR system
        /// variable.
        /// </summary>
        private static bool __isInBlockEditor = false;
        /// <summary>
        /// Static backing flag written only by UpdateSystemVariables from the UCSDETECT system
        /// variable.
        /// </summary>
        private static bool __isDucsEnabled = false;
        /// <summary>
        /// Folder of the last dialog-driven export; while empty, SaveAsCollada offers the drawing's
        /// own folder instead.
        /// </summary>
        public static string LastExportFolder = "";

        /// <summary>
        /// Created in Initialize, not in the constructor, so members that touch it without a null
        /// check depend on Initialize having run.
        /// </summary>
        private PluginUI pluginUI = null;

        /// <summary>
        /// Whether camera sync is on; Start sets it from the loaded options, Stop and
        /// StopAllConnections clear it, and the CameraSync property toggles it.
        /// </summary>
        protected bool __cameraSync = false;
        /// <summary>
        /// Live options are reloaded from the registry on each new connection in Start.
        /// </summary>
        protected OptionsLive liveOptions = null;

        public static string AssemblyFullName
        {
            get { return Assembly.GetExecutingAssembly().Location; }
        }

        public static string AssemblyVersion
        {
            get { return FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion; }
        }

        /// <summary>
        /// Short version with only Major.Minor. Example "3.1"
        /// </summary>
        public static string AssemblyShortVersion
        {
            get
            {
                string[] versions = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion.Split('.');
                return versions.Count() > 3 ? string.Format("{0}.{1}{2}", int.Parse(versions[0]), int.Parse(versions[1]), int.Parse(versions[2])) : FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
            }
        }

        /// <summary>
        /// Build version with all four notations. Example "3.1.1.46"
        /// </summary>
        public static string AssemblyBuildVersion
        {
            get
            {
                string[] versions = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion.Split('.');
                return versions.Count() > 3 ? string.Format("{0}.{1}{2}.{3}", int.Parse(versions[0]), int.Parse(versions[1]), int.Parse(versions[2]), int.Parse(versions[3])) : FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
            }
        }

        // URLs

        public static string URL_LORDERO_WWW { get { return "https://www.vendor.example" + GA_TRACKER; } }
        /// <summary>
        /// Each address property appends GA_TRACKER on every read; until the constructor sets it,
        /// GA_TRACKER is null, and concatenating null yields just the base address.
        /// </summary>
        public static string URL_LORDERO_TRIAL { get { return "https://www.vendor.example/free-trial.html" + GA_TRACKER; } }
        public static string URL_PUGIN_SUPPORT { get { return "https://www.vendor.example/support.html" + GA_TRACKER; } }
        public static string URL_PUGIN_DOWNLOAD { get { return "https://www.vendor.example/autocad-exporters.html" + GA_TRACKER; } }
        /// <summary>
        /// Query string built once in the constructor from the AutoCAD version, the short plugin
        /// version and a campaign name.
        /// </summary>
        public static string GA_TRACKER { get; set; }

        /// <summary>
        /// Recomputed on every read: the current build version is parsed and compared by
        /// LorderoVersion against whatever it finds for the plugin name.
        /// </summary>
        public static bool IsNewerPluginAvailable {
            get { return LorderoVersion.IsNewerPluginAvailable("LiveSyncForAutoCAD", LorderoVersion.FromString(AssemblyBuildVersion)); }
        }

        /// <summary>
        /// Flag for Block editor state
        /// </summary>
        public static bool IsInBlockEditor
        {
            get { return __isInBlockEditor; }
            protected set { __isInBlockEditor = value; }
        }

        /// <summary>
        /// Flag for active DUCS
        /// </summary>
        public static bool IsDUCSEnabled
        {
            get { return __isDucsEnabled; }
            protected set { __isDucsEnabled = value; }
        }

        /// <summary>
        /// Set by the constructor and cleared in Terminate; LorderoPluginCommands calls through it,
        /// so a command run while it is null throws.
        /// </summary>
        public static LorderoPlugin Instance { get; private set; }


        /// <summary>
        /// Print message to AutoCAD command line
        /// </summary>
        /// <param name="msg"></param>
        public static void PrintMesage(string msg)
        {
            // All exceptions are swallowed, and nothing is written when no document or editor is
            // active, so callers can use it from event handlers without guarding.
            try
            {
                Autodesk.AutoCAD.ApplicationServices.Document acDoc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
                if (acDoc != null && acDoc.Editor != null)
                {
                    acDoc.Editor.WriteMessage(msg + "\n");
                }
            }
            catch (System.Exception)
            {
            }
        }


        /// <summary>
        /// Sets AutoCAD Status Text
        /// </summary>
        /// <param name="text"></param>
        /// <param name="update"></param>
        /// <param name="waitCursor"></param>
        public static void SetStatusText(string text = "", bool update = false, bool waitCursor = false)
        {
            try
            {
                // MODEMACRO sets the text of AutoCAD's status line, and the empty default clears
                // it. DoEvents pumps pending window messages so the new text is painted during
                // long work, and the wait cursor is set only after that.
                Autodesk.AutoCAD.ApplicationServices.Application.SetSystemVariable("MODEMACRO", text);
                if (update) wf.Application.DoEvents();

                if (waitCursor) wf.Cursor.Current = wf.Cursors.WaitCursor;
            }
            catch (System.Exception) { }
        }

        /// <summary>
        /// Major and Minor version numbers of the current AutoCAD release
        /// For 2019 should be "23.0"
        /// </summary>
        public static string AutoCADNumber { get; protected set; }


        /// <summary>
        /// Sessions keyed by Document.GetHashCode(). Start is the only place that adds an entry,
        /// and it clears every other session first, so at most one entry exists at a time.
        /// </summary>
        private Dictionary<int, LiveDocument> liveDocuments = new Dictionary<int, LiveDocument>();
        /// <summary>
        /// Display name such as "AutoCAD 23.0", used only to build GA_TRACKER.
        /// </summary>
        private string acVersion = "AutoCAD";


        public LorderoPlugin()
        {
            // Published first so that any later failure in the constructor still leaves Instance
            // pointing at this object.
            Instance = this;

            System.Version acVer = Autodesk.AutoCAD.ApplicationServices.Core.Application.Version;
            acVersion = string.Format("AutoCAD {0}.{1}", acVer.Major, acVer.Minor);
            AutoCADNumber = string.Format("{0}.{1}", acVer.Major, acVer.Minor);
            // Each value is escaped before it goes into the query, so the space in "AutoCAD 23.0"
            // becomes "%20".
            GA_TRACKER = string.Format("?utm_source={0}&utm_medium={1}&utm_campaign={2}", Uri.EscapeDataString(acVersion), Uri.EscapeDataString(AssemblyShortVersion), Uri.EscapeDataString("AutoCAD LiveSync"));

            // Global defaults are loaded before OptionsLive is constructed.
            OptionsGlobal.LoadDefaults();
            liveOptions = new OptionsLive();
        }

        
        public void Initialize()
        {
            // AutoCAD calls Initialize once the extension is loaded; the UI exists only from here
            // on.
            pluginUI = new PluginUI();

            // Idle drives the per-session updates in OnIdle; QuitWillStart and
            // SystemVariableChanged handle shutdown and the flag refresh.
            Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += new EventHandler(this.OnIdle);

            Autodesk.AutoCAD.ApplicationServices.Core.Application.QuitWillStart += new EventHandler(this.OnQuitWillStart);
            Autodesk.AutoCAD.ApplicationServices.Core.Application.SystemVariableChanged += new SystemVariableChangedEventHandler(this.OnSystemVariableChanged);

            // Swapping the view-update hook between documents relies on DocumentBecameCurrent and
            // DocumentToBeDeactivated, and DocumentToBeDestroyed stops a closing document's
            // session.
            DocumentCollection dm = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager;
            dm.DocumentActivated += new DocumentCollectionEventHandler(this.OnDocumentActivated);
            dm.DocumentToBeDeactivated += new DocumentCollectionEventHandler(this.OnDocumentToBeDeactivated);
            dm.DocumentBecameCurrent += new DocumentCollectionEventHandler(this.OnDocumentBecameCurrent);
            dm.DocumentToBeDestroyed += new DocumentCollectionEventHandler(this.OnDocumentToBeDestroyed);

            // Reads the flags once at load, since SystemVariableChanged reports only later
            // changes.
            UpdateSystemVariables();
        }

        
        public void Terminate()
        {
            // Stop() with no argument ends the active document's session only; any session for
            // another document is left as it is.
            Stop();

            // Removing a new delegate works because delegates compare equal when their target and
            // method match.
            Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= new EventHandler(this.OnIdle);
            Autodesk.AutoCAD.ApplicationServices.Core.Application.QuitWillStart -= new EventHandler(this.OnQuitWillStart);
            Autodesk.AutoCAD.ApplicationServices.Core.Application.SystemVariableChanged -= new SystemVariableChangedEventHandler(this.OnSystemVariableChanged);

            DocumentCollection dm = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager;
            dm.DocumentActivated -= new DocumentCollectionEventHandler(this.OnDocumentActivated);
            dm.DocumentToBeDeactivated -= new DocumentCollectionEventHandler(this.OnDocumentToBeDeactivated);
            dm.DocumentBecameCurrent -= new DocumentCollectionEventHandler(this.OnDocumentBecameCurrent);
            dm.DocumentToBeDestroyed -= new DocumentCollectionEventHandler(this.OnDocumentToBeDestroyed);

            // Clearing Instance makes later command calls fail instead of reaching a terminated
            // plugin.
            Instance = null;
        }

        
        private void OnQuitWillStart(object sender, EventArgs e)
        {
            // Shuts the UI down before the application quits.
            pluginUI.Terminate();
        }

        /// <summary>
        /// True when any stored session reports IsValid; an empty dictionary gives false.
        /// </summary>
        public bool IsConnected()
        {
            foreach (KeyValuePair<int, LiveDocument> pair in this.liveDocuments)
            {
                if (pair.Value.IsValid) return true;
            }
            return false;
        }

        /// <summary>
        /// Start Live sync
        /// </summary>
        public void Start()
        {   
            // Throws when no document is active, because acDoc is used without a null check.
            Autodesk.AutoCAD.ApplicationServices.Document acDoc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            int docId = acDoc.GetHashCode();

            string docPath = acDoc.Database.Filename;

            // A CheckHosts result of 1 aborts the start after showing the hosts message; any other
            // result continues.
            if (LiveSyncUtils.CheckHosts() == 1)
            {
                pluginUI.ShowHosts();
                return;
            }

            // Check if file is saved on disk
            if (!acDoc.IsNamedDrawing)
            {
                pluginUI.ShowSaveFirst();
                return;
            }

            // Start
            if (!this.liveDocuments.ContainsKey(docId))
            {
                try
                {
                    // Block Editor
                    if (acAeUtils.IsInBlockEditor())
                    {
                        pluginUI.ShowBlockEdit();
                        return;
                    }

                    // Lordero version check
                    if (!CheckLorderoVersion()) return;

                    // Stop all other active connections
                    StopAllConnections(false);

                    liveOptions.LoadFromRegistry();

                    LiveDocument liveDoc = new LiveDocument();
                    // A false result from LiveDocument.Start means the connection could not be
                    // made, and it is reported as an existing connection for this drawing's path.
                    if (liveDoc.Start(acDoc, liveOptions))
                    {
                        this.liveDocuments[docId] = liveDoc;
                        // Camera sync starts in the state chosen by the options.
                        this.__cameraSync = this.liveOptions.CameraSyncOnStart;
                    }
                    else
                    {
                        pluginUI.ShowConnectionExist(docPath);
                    }
                }
                catch (System.Exception ex)
                {
                    // The entry is only added after a successful Start, so this Remove keeps the
                    // dictionary free of this document in either case.
                    this.liveDocuments.Remove(docId);

                    wf.MessageBox.Show(String.Format("Initialization error of LiveSync: {0}\n{1}\n{2}", acDoc.Window.Text, ex.Message, ex.StackTrace));
                }
            }
            else
            {
                // Calling Start on a document that already has a session toggles between play and
                // pause, then forces an immediate update.
                this.liveDocuments[docId].PauseResume();
                this.liveDocuments[docId].Update(); //force update
            }

            this.UpdateUI(docId);
        }


        /// <summary>
        /// Pause Live sync
        /// </summary>
        public void Pause()
        {
            Autodesk.AutoCAD.ApplicationServices.Document acDoc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            int docId = acDoc.GetHashCode();
            // A document with no session is treated as stopped.
            LiveSyncState state = this.liveDocuments.ContainsKey(docId) ? this.liveDocuments[docId].CurrentState : LiveSyncState.Stop;

            // Only a playing session is paused; a paused or missing one just gets a command-line
            // message.
            switch (state)
            {
                case LiveSyncState.Play:
                    this.liveDocuments[docId].PauseResume();
                    this.UpdateUI(docId);
                    break;
                case LiveSyncState.Pause:
                    PrintMesage("LiveSync already paused.");
                    break;
                default:
                    PrintMesage("LiveSync: No active connection.");
                    break;
            }
        }


        /// <summary>
        /// Resume Live Sync
        /// </summary>
        public void Resume()
        {
            Autodesk.AutoCAD.ApplicationServices.Document acDoc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            int docId = acDoc.GetHashCode();
            LiveSyncState state = this.liveDocuments.ContainsKey(docId) ? this.liveDocuments[docId].CurrentState : LiveSyncState.Stop;

            // Only a paused session is resumed, which mirrors Pause.
            switch (state)
            {
                case LiveSyncState.Play:
                    PrintMesage("LiveSync already resumed.");
                    break;
                case LiveSyncState.Pause:
                    this.liveDocuments[docId].PauseResume();
                    this.UpdateUI(docId);
                    break;
                default:
                    PrintMesage("LiveSync: No active connection.");
                    break;
            }
        }

        /// <summary>
        /// Stop Live sync
        /// </summary>
        public void Stop(int docHashCode = 0)
        {
            // A docHashCode of 0 means the active document; with no active document the call
            // returns before the UI is touched.
            Autodesk.AutoCAD.ApplicationServices.Document acDoc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;

            if (docHashCode == 0)
            {
                if (acDoc == null) return;
                docHashCode = acDoc.GetHashCode();
            }

            // A missing session only prints a message, yet camera sync is still cleared and the UI
            // is still reset to stopped.
            if (this.liveDocuments.ContainsKey(docHashCode))
            {
                this.liveDocuments[docHashCode].Stop();
                this.liveDocuments.Remove(docHashCode);
            }
            else
            {
                LorderoPlugin.PrintMesage("LiveSync: No active connection.");
            }

            // Stop Camera Sync
            this.__cameraSync = false;

            pluginUI.Update(LiveSyncState.Stop, false, this.IsCameraSyncAvailable);
        }

        /// <summary>
        /// Every session is stopped during the loop and the dictionary is cleared afterwards, so it
        /// is never changed while it is being enumerated.
        /// </summary>
        public void StopAllConnections(bool updateUI = true)
        {
            foreach (KeyValuePair<int, LiveDocument> pair in this.liveDocuments)
            {
                pair.Value.Stop();
            }

            this.liveDocuments.Clear();

            // Stop Camera Sync
            if (updateUI)
            {
                this.__cameraSync = false;
                pluginUI.Update(LiveSyncState.Stop, false, this.IsCameraSyncAvailable);
            }
        }

        /// <summary>
        /// Toggles Camera Sync
        /// </summary>
        public bool CameraSync
        {
            get { return this.__cameraSync; }
            // Without a connected session the value is ignored and only a message is printed, so
            // the getter keeps its old value.
            set
            {
                if (!this.IsConnected())
                {
                    PrintMesage("LiveSync: No active connection.");
                }
                else
                {
                    this.__cameraSync = value;
                    // The new value is stored and passed to the UI even when camera sync is
                    // unavailable; only the message differs.
                    pluginUI.CameraSync = value;

                    if (this.__cameraSync)
                    {
                        if (this.IsCameraSyncAvailable)
                        {
                            PrintMesage("LiveSync: Camera sync has been started.");
                        }
                        else
                        {
                            PrintMesage("LiveSync: Camera sync is not available.");
                        }
                    }
                    else
                    {
                        PrintMesage("LiveSync: Camera sync has been stopped.");
                    }
                }
            }
        }

        /// <summary>
        /// Check if Camera Sync is possible
        /// </summary>
        public bool IsCameraSyncAvailable
        {
            // True whenever there is an active document with an editor; connection state is not
            // checked here.
            get
            {
                Autodesk.AutoCAD.ApplicationServices.Document acDoc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (acDoc == null || acDoc.Editor == null) return false;
                return true;
            }
        }


        /// <summary>
        /// Starts COLLADA file export
        /// </summary>
        /// <param name="exporterOptions"></param>
        public void SaveAsCollada(OptionsExporter exporterOptions = null, bool advanced = false)
        {
            // Block Editor
            if (acAeUtils.IsInBlockEditor())
            {
                pluginUI.ShowBlockEdit();
                return;
            }

            // LiveSync is enabled
            if (this.IsConnected())
            {
                PrintMesage("LiveSync is active, please stop all connections first.");
                return;
            }

            Autodesk.AutoCAD.ApplicationServices.Document acDoc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            try
            {
                // An unsaved drawing is named "untitled.dwg". For "C:\work\plan.dwg" the suggested
                // name is "plan.dae", and the folder is "C:\work" when LastExportFolder is empty.
                string filePath = acDoc.Database.Filename == "" ? "untitled.dwg" : acDoc.Name;
                string fileName = Path.GetFileName(filePath).Replace(".dwg", ".dae");
                string lastFolder = LastExportFolder;
                if (lastFolder == "") lastFolder = Path.GetDirectoryName(filePath);

                // Passing options skips both dialogs and leaves LastExportFolder unchanged, as the
                // command-line export does.
                if (exporterOptions == null)
                {
                    if (advanced)
                    {
                        DialogExporterEx dlg = new DialogExporterEx();
                        dlg.InitFileDialog(fileName, lastFolder);
                        // Cancelling or confirming with an empty file name ends the export without
                        // changing LastExportFolder.
                        if (dlg.ShowDialog() != wf.DialogResult.OK || dlg.SaveFileDialog.FileName == "")
                        {
                            return;
                        }

                        exporterOptions = dlg.GetExportingOptions();
                    }
                    else
                    {
                        DialogExporter dlg = new DialogExporter();
                        dlg.InitFileDialog(fileName, lastFolder);
                        if (dlg.ShowDialog() != wf.DialogResult.OK || dlg.SaveFileDialog.FileName == "")
                        {
                            return;
                        }

                        exporterOptions = dlg.GetExportingOptions();
                    }

                    // Remembers the chosen folder for the next dialog within this AutoCAD session.
                    LastExportFolder = Path.GetDirectoryName(exporterOptions.FilePath);
                }

                // Start Exporter
                LiveDocument exporter = new LiveDocument();
                // The export runs in a separate LiveDocument that is never added to liveDocuments,
                // so it does not count as a connection.
                exporter.SaveAsCollada(acDoc, exporterOptions);
            }
            catch (System.Exception ex)
            {
                // Shows the window title together with the message and stack trace of any export
                // failure.
                wf.MessageBox.Show(String.Format("Initialization error of LiveSync exporter: {0}\n{1}\n{2}", acDoc.Window.Text, ex.Message, ex.StackTrace));
            }
        }


        /// <summary>
        /// Shows toolbar
        /// </summary>
        public void ShowToolbar()
        {
            if (pluginUI != null)
            {
                pluginUI.ShowRibbon();
            }
        }


        /// <summary>
        /// Shows about dialog
        /// </summary>
        public void ShowAbout()
        {
            if (pluginUI != null)
            {
                pluginUI.ShowAbout();
            }
        }

        /// <summary>
        /// Shows settings dialog
        /// </summary>
        public void ShowSettings(bool advanced = false)
        {
            // LiveSync is enabled
            if (this.IsConnected())
            {
                PrintMesage("LiveSync is active, please stop all connections first.");
                return;
            }

            if (pluginUI != null)
            {
                pluginUI.ShowSettings(advanced);
            }
        }


        /// <summary>
        /// Prints command help info
        /// </summary>
        public void PrintHelp()
        {
            PrintMesage(string.Format("Lordero LiveSync for AutoCAD v{0}", AssemblyBuildVersion));
            PrintMesage("  Available commands:");
            PrintMesage("  Start     - Start LiveSync to view your project in Lordero.");
            PrintMesage("  Pause     - Pause LiveSync to complete changes and improve performance while modeling.");
            PrintMesage("  Resume    - Resume LiveSync.");
            PrintMesage("  Stop      - Stop LiveSync connection.");
            PrintMesage("  Camera    - Toggles camera synchronization between AutoCAD and Lordero.");
            PrintMesage("  Settings  - Change LiveSync settings.");
            PrintMesage("  Advanced  - Change LiveSync settings (advanced mode).");
            PrintMesage("  Export    - Export your project as Lordero COLLADA (.DAE) file.");
            PrintMesage("  ExportUI  - Export your project as Lordero COLLADA (.DAE) file (with user interface).");
            PrintMesage("  ExportAUI - Export your project as Lordero COLLADA (.DAE) file (with advanced user interface).");
            PrintMesage("  ShowTab   - Show the LiveSync tab on the ribbon.");
            PrintMesage("  About     - About Lordero LiveSync.");
            PrintMesage("  Help      - List all commands.");
        }



        // -- EVENTS ----------------------------------------------------------------------------------------------------------

        /// <summary>
        /// AutoCAD Idle event
        /// </summary>
        private void OnIdle(object sender, EventArgs e)
        {
            // Updates each valid session on every idle tick, and stops the first invalid one
            // found.
            foreach (KeyValuePair<int, LiveDocument> pair in this.liveDocuments)
            {
                LiveDocument liveDoc = pair.Value;
                if (liveDoc.IsValid)
                {
                    liveDoc.Update();
                }
                else
                {
                    // Stop removes the entry from liveDocuments, so the loop must break;
                    // continuing would advance an enumerator whose dictionary has changed and
                    // throw. Only one invalid session is removed per idle tick.
                    this.Stop(pair.Key);
                    break;
                }
            }

            //update UI
            pluginUI.OnIdle();
        }

        /// <summary>
        /// System variable changed event
        /// </summary>
        private void OnSystemVariableChanged(object sender, SystemVariableChangedEventArgs e)
        {
            // Names are compared in lower case; "perspective" is matched but does nothing.
            switch (e.Name.ToLowerInvariant())
            {
                case "perspective":
                    break;
                case "blockeditor":
                    // Both flags are reread whether BLOCKEDITOR or UCSDETECT changed.
                    UpdateSystemVariables();
                    break;
                case "ucsdetect":
                    UpdateSystemVariables();
                    break;
            }
        }

        /// <summary>
        /// DocumentActivated event
        /// </summary>
        private void OnDocumentActivated(object sender, DocumentCollectionEventArgs e)
        {
        }

        /// <summary>
        /// DocumentDeactivated event
        /// </summary>
        private void OnDocumentToBeDeactivated(object sender, DocumentCollectionEventArgs e)
        {
            try
            {
                Autodesk.AutoCAD.ApplicationServices.Document doc = e.Document;
                if (doc != null)
                {
                    // Unhooks the view-update handler from the document leaving focus, so only the
                    // current document feeds OnViewUpdated.
                    doc.GraphicsManager.ViewWasUpdated -= this.OnViewUpdated;
                }
            }
            catch (System.Exception) { }
        }

        /// <summary>
        /// DocumentBecameCurrent event
        /// </summary>
        private void OnDocumentBecameCurrent(object sender, DocumentCollectionEventArgs e)
        {
            // Set camera sync for current document
            try
            {
                Autodesk.AutoCAD.ApplicationServices.Document doc = e.Document;
                if (doc != null)
                {
                    // Hooks the view-update handler to the document gaining focus and refreshes
                    // the UI for that document's session state.
                    doc.GraphicsManager.ViewWasUpdated += this.OnViewUpdated;
                    UpdateUI(doc.GetHashCode());
                }
            }
            catch (System.Exception) { }
        }

        /// <summary>
        /// DocumentToBeDestroyed event
        /// </summary>
        private void OnDocumentToBeDestroyed(object sender, DocumentCollectionEventArgs ev)
        {
            try
            {
                if (ev.Document != null)
                {
                    // Stops the closing document's session; a document without one reaches Stop's
                    // "No active connection" message.
                    this.Stop(ev.Document.GetHashCode());
                }
            }
            catch (System.Exception) { }
        }

        /// <summary>
        /// Camera View Updated event (sync camera)
        /// </summary>
        private void OnViewUpdated(object sender, ViewUpdateEventArgs e)
        {
            // The session is looked up for the active document rather than for the sender.
            Autodesk.AutoCAD.ApplicationServices.Document acDoc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (acDoc == null || e.View == null) return;
            
            LiveDocument doc = null; 
            liveDocuments.TryGetValue(acDoc.GetHashCode(), out doc);

            if (doc == null || !doc.IsValid)
            {
                return;
            }

            bool isCameraSyncAvailable = this.IsCameraSyncAvailable;

            // The UI availability flag is refreshed on every view update while a valid session
            // exists.
            this.pluginUI.CameraSyncAvailable = isCameraSyncAvailable;
            if (this.CameraSync && isCameraSyncAvailable)
            {
                // Sends the updated view while camera sync is on and available; otherwise the
                // session is told to stop camera sync.
                doc.SyncCameraView(e.View);
            }
            else
            {
                doc.StopCameraSync();
            }
        }


        /// <summary>
        /// Update UI based on current state
        /// </summary>
        private void UpdateUI(int docHashCode)
        {
            LiveDocument doc = null;
            liveDocuments.TryGetValue(docHashCode, out doc);

            // A document with no session is shown as stopped.
            LiveSyncState state = doc != null ? doc.CurrentState : LiveSyncState.Stop;
            pluginUI.Update(state, this.CameraSync, this.IsCameraSyncAvailable);
        }


        /// <summary>
        /// Check LuminRuntime.exe state
        /// Check if right version is started and start newest version if needed
        /// </summary>
        /// <returns></returns>
        private bool CheckLorderoVersion()
        {
            // Check versions
            LorderoVersion lorderoMinVersion = PluginConfig.MIN_REQ_LORDERO_VERSION;
            // A running version at or above the minimum passes at once.
            LorderoVersion lorderoRunningVersion = LorderoVersion.GetLorderoRunningVersion();
            if (lorderoRunningVersion >= lorderoMinVersion) return true;

            LorderoVersion lorderoNewestVersion = LorderoVersion.GetNewestLorderoInstalled();
            // When even the newest installed version is below the minimum, the trial dialog is
            // shown, the product site opens in the default browser if the user accepts, and false
            // cancels the caller's start.
            if (lorderoNewestVersion < lorderoMinVersion)
            {
                // Lordero is not installed or proper version is not installed
                if (pluginUI.ShowLorderoTrial())
                {
                    Process.Start(new ProcessStartInfo(LorderoPlugin.URL_LORDERO_WWW) { UseShellExecute = true });
                }
                return false;
            }

            // Lordero is installed but not started or not the proper version
            if (lorderoRunningVersion < lorderoMinVersion)
            {
                // Passes whether the running version is empty, so the dialog can distinguish a
                // viewer that is not running from one that is too old.
                bool lorderoNotStarted = lorderoRunningVersion.IsEmpty;
                if (pluginUI.ShowLorderoStart(lorderoNotStarted))
                {
                    // Asks to launch the newest installed version; true is returned whether or not
                    // the user agrees.
                    LorderoVersion.StartLorderoVersion(lorderoNewestVersion, "", 0);
                }
            }

            return true;
            
        }

        /// <summary>
        /// Updates DUCS and BlockEditor System variables
        /// </summary>
        private void UpdateSystemVariables()
        {
            // A missing or unconvertible value counts as 0, so both flags fall back to false.
            int sysVarVal = 0;
            try
            {
                object acVal = Application.GetSystemVariable("UCSDETECT");
                if (acVal != null)
                    sysVarVal = Convert.ToInt32(acVal);
            }
            catch (System.Exception) { sysVarVal = 0; }
            // Any positive UCSDETECT value counts as enabled.
            IsDUCSEnabled = (sysVarVal > 0);

            sysVarVal = 0;
            try
            {
                object acVal = Application.GetSystemVariable("BLOCKEDITOR");
                if (acVal != null)
                    sysVarVal = Convert.ToInt32(acVal);
            }
            catch (System.Exception) { sysVarVal = 0; }
            // Only a BLOCKEDITOR value of exactly 1 counts as being in the block editor.
            IsInBlockEditor = sysVarVal == 1;
        }

    } //class


    /// <summary>
    /// Commands defined here reach the plugin only through LorderoPlugin.Instance.
    /// </summary>
    public class LorderoPluginCommands
    {
        /// <summary>
        /// Lordero LiveSync command
        /// </summary>
        [CommandMethod("LiveSync")]
        public void LiveSyncCommand()
        {
            Autodesk.AutoCAD.ApplicationServices.Document acDoc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // Throws when no document is active, because acDoc is used without a null check.
            Editor acDocEd = acDoc.Editor;

            // Ask for user input
            PromptKeywordOptions keyOpts = new PromptKeywordOptions("");
            keyOpts.Message = "\nSelect options: ";
            keyOpts.Keywords.Add("Start");
            // The capital letters mark the shortcut AutoCAD accepts for each keyword, so "O"
            // selects stop and "X" selects export.
            keyOpts.Keywords.Add("stOp");
            keyOpts.Keywords.Add("Camera");
            keyOpts.Keywords.Add("eXport");
            keyOpts.Keywords.Add("Help");
            keyOpts.Keywords.Default = "Start";
            // Arbitrary input lets words that are not listed keywords, such as pause, resume,
            // settings, advanced, showtab, about, exportui and exportaui, reach the switch below.
            keyOpts.AllowArbitraryInput = true;

            // Get the keyword
            PromptResult keyRes = acDocEd.GetKeywords(keyOpts);
            // Escape or any other non-OK status ends the command.
            if (keyRes.Status != PromptStatus.OK) return;

            // The switch compares lower-cased text, so any letter case of the typed word matches.
            switch (keyRes.StringResult.ToLowerInvariant())
            {
                case "start":
                    LorderoPlugin.Instance.Start();
                    break;
                case "pause":
                    LorderoPlugin.Instance.Pause();
                    break;
                case "resume":
                    LorderoPlugin.Instance.Resume();
                    break;
                case "stop":
                    LorderoPlugin.Instance.Stop(0);
                    break;
                case "camera":
                    // Toggles through the property setter, which ignores the change when nothing
                    // is connected.
                    LorderoPlugin.Instance.CameraSync = !LorderoPlugin.Instance.CameraSync;
                    break;
                case "settings":
                    LorderoPlugin.Instance.ShowSettings(false);
                    break;
                case "advanced":
                    LorderoPlugin.Instance.ShowSettings(true);
                    break;
                case "showtab":
                    LorderoPlugin.Instance.ShowToolbar();
                    break;
                case "about":
                    LorderoPlugin.Instance.ShowAbout();
                    break;
                case "help":
                    LorderoPlugin.Instance.PrintHelp();
                    break;
                case "exportui":
                    {
                        // LiveSync is enabled
                        if (LorderoPlugin.Instance.IsConnected())
                        {
                            LorderoPlugin.PrintMesage("LiveSync is active, please stop all connections first.");
                            break;
                        }

                        LorderoPlugin.Instance.SaveAsCollada(null, false);
                        break;
                    }
                case "exportaui":
                    {
                        // LiveSync is enabled
                        if (LorderoPlugin.Instance.IsConnected())
                        {
                            LorderoPlugin.PrintMesage("LiveSync is active, please stop all connections first.");
                            break;
                        }

                        LorderoPlugin.Instance.SaveAsCollada(null, true);
                        break;
                    }
                case "export":
                    {
                        // LiveSync is enabled
                        if (LorderoPlugin.Instance.IsConnected())
                        {
                            LorderoPlugin.PrintMesage("LiveSync is active, please stop all connections first.");
                            break;
                        }

                        // Collect options via command-line queries
                        OptionsExporter opts = new OptionsExporter();

                        // Textures
                        PromptIntegerOptions intOpts = new PromptIntegerOptions("Collect textures (1 for ON, 0 for OFF):");
                        intOpts.LowerLimit = 0;
                        intOpts.UpperLimit = 1;
                        intOpts.AllowZero = true;
                        intOpts.AllowNegative = false;
                        intOpts.DefaultValue = 1;
                        intOpts.UseDefaultValue = true;
                        // The ON and OFF keywords return a Keyword status, not a number, so each
                        // answer is read from StringResult in that case.
                        intOpts.Keywords.Add("ON");
                        intOpts.Keywords.Add("OFF");
                        PromptIntegerResult intRes1 = acDocEd.GetInteger(intOpts);
                        if (intRes1.Status != PromptStatus.OK && intRes1.Status != PromptStatus.Keyword) break;
                        opts.CollectTextures = (intRes1.Status == PromptStatus.Keyword) ? intRes1.StringResult.ToLowerInvariant() == "on" : intRes1.Value == 1;

                        // Nodes
                        intOpts.Message = "Export nodes (1 for ON, 0 for OFF):";
                        // The same prompt object is reused with only its message changed, so
                        // limits, default and keywords carry over.
                        intRes1 = acDocEd.GetInteger(intOpts);
                        if (intRes1.Status != PromptStatus.OK && intRes1.Status != PromptStatus.Keyword) break;
                        opts.ExportNodes = (intRes1.Status == PromptStatus.Keyword) ? intRes1.StringResult.ToLowerInvariant() == "on" : intRes1.Value == 1;

                        // Optimize geom
                        intOpts.Message = "Optimize geometries (1 for ON, 0 for OFF):";
                        intRes1 = acDocEd.GetInteger(intOpts);
                        if (intRes1.Status != PromptStatus.OK && intRes1.Status != PromptStatus.Keyword) break;
                        opts.OptimizeGeometry = (intRes1.Status == PromptStatus.Keyword) ? intRes1.StringResult.ToLowerInvariant() == "on" : intRes1.Value == 1;

                        // No tex as color
                        intOpts.Message = "Use color as material (1 for ON, 0 for OFF):";
                        intRes1 = acDocEd.GetInteger(intOpts);
                        if (intRes1.Status != PromptStatus.OK && intRes1.Status != PromptStatus.Keyword) break;
                        opts.ColorAsMaterial = (intRes1.Status == PromptStatus.Keyword) ? intRes1.StringResult.ToLowerInvariant() == "on" : intRes1.Value == 1;

                        // Mesh texture resolution
                        PromptDoubleOptions doubleOpts = new PromptDoubleOptions("FACETRES limit (0.01 - 10.0)");
                        doubleOpts.AllowNegative = false;
                        doubleOpts.AllowZero = false;
                        doubleOpts.DefaultValue = 1.0;
                        PromptDoubleResult doubleRes = acDocEd.GetDouble(doubleOpts);
                        if (doubleRes.Status != PromptStatus.OK) break;
                        // Clamps the value into [0.01, 10.0]: 25 becomes 10.0 and 0.001 becomes
                        // 0.01.
                        opts.MaxFacetRes = Math.Min(10.0, Math.Max(0.01, doubleRes.Value));

                        // Save folder
                        PromptResult promptRes = acDocEd.GetString("Output file path (*.dae):");
                        // An empty path is treated the same as a cancelled prompt.
                        if (promptRes.Status != PromptStatus.OK || promptRes.StringResult == "")
                        {
                            break;
                        }

                        string filePath = promptRes.StringResult;
                        System.IO.FileInfo fileInfo = null;
                        try
                        {
                            // The FileInfo constructor throws for malformed paths; the three
                            // caught types leave fileInfo null, which is reported below.
                            fileInfo = new System.IO.FileInfo(filePath);
                        }
                        catch (ArgumentException) { }
                        catch (System.IO.PathTooLongException) { }
                        catch (NotSupportedException) { }

                        if (fileInfo == null)
                        {
                            LorderoPlugin.PrintMesage("LiveSync export: the file path is invalid.");
                            break;
                        }

                        // A path ending in a folder separator, such as "C:\out\", gets the
                        // drawing's file name, for example "C:\out\plan.dwg".
                        if (System.IO.Path.GetFileNameWithoutExtension(filePath).Length == 0)
                        {   // Add file name if only folder name is provided
                            filePath = System.IO.Path.Combine(filePath, System.IO.Path.GetFileName(acDoc.Name));
                        }

                        string ext = System.IO.Path.GetExtension(filePath);
                        // "C:\out\model" becomes "C:\out\model.dae", while "C:\out\plan.dwg" or
                        // "model.obj" has its extension replaced with ".dae".
                        if (ext.Length == 0)
                        {
                            filePath += ".dae";
                        }
                        else if (ext.ToLowerInvariant() != ".dae")
                        {
                            filePath = filePath.Substring(0, filePath.LastIndexOf('.')) + ".dae";
                        }

                        opts.FilePath = filePath;

                        // Passing the options skips the export dialogs inside SaveAsCollada.
                        LorderoPlugin.Instance.SaveAsCollada(opts, false);
                        break;
                    }
            } //switch

        } //LiveSyncCommand

    } //class
} //namespace
