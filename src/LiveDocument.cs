/*
 * Mirrors an AutoCAD drawing into a LiveSync document and keeps it current. Start creates the
 * LiveSync document, subscribes to the database's append, erase and modify events, sets up the
 * material, geometry and database helpers, loads the whole scene and registers a display overrule.
 * The event handlers only record ObjectIds into sets. Update later turns those sets into removals
 * and reloads inside one geometry transaction, then empties them. A UCS change found by
 * IsUCSChanged triggers a full UpdateAll instead. SyncCameraView turns the active viewport into a
 * LiveSync camera in meters, and SaveAsCollada runs the same managers against a temporary LiveSync
 * document to write a COLLADA file.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Internal;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.GraphicsSystem;
using Autodesk.AutoCAD.Runtime;
using LiveSyncNET;
using System.Diagnostics;
using System.Threading;
using System.Linq;

using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using View = Autodesk.AutoCAD.GraphicsSystem.View;

namespace LiveSyncForAutoCAD
{
// --------------------------------------------------------------------------
public class LiveDocument
{
    /// <summary>
    /// Equals 180/π and turns the field-of-view angle from radians into degrees.
    /// </summary>
    const double RAD2DEG = 57.29577951308232;

    /// <summary>
    /// The material manager is built first because the geometry manager takes it. The ID sets are
    /// allocated here so the handlers and EntityIdsCacheClear never see null.
    /// </summary>
    public LiveDocument() 
    { 
        CurrentState = LiveSyncState.Stop;

        materialManager = new MaterialManager();
        geometryManager = new GeometryManager(materialManager);
        databaseHelper = new DatabaseHelper();
        EntityIdsCacheInit();
    }

    /// <summary>
    /// Stop returns at once when the state is already Stop, so this is harmless after an explicit
    /// Stop.
    /// </summary>
    ~LiveDocument() 
    { 
        Stop();
    }

    /// <summary>
    /// Clears the managers and the pending ID sets and drops the document and camera references;
    /// CurrentState is left unchanged.
    /// </summary>
    public void Dispose()
    {
        if (geometryManager != null) geometryManager.Clear();
        if (materialManager != null) materialManager.Clear();
        if (databaseHelper != null) databaseHelper.Clear();
        EntityIdsCacheClear();

        document = null;
        lastCameraView = null;
    }

    #region Entity filter/type checker

    /// <summary>
    /// The BlockReference test runs first, so a ViewRepBlockReference (a subtype) is rejected
    /// before the generic acceptance. Sections, single-line and multiline text, lines, circles and
    /// attribute definitions are refused, and anything else passes.
    /// </summary>
    public static bool IsSupportedEntity(DBObject entity)
    {
        if (entity is BlockReference)
        {
            if (entity is ViewRepBlockReference)
                return false;
            return true;
        }

        if (entity is Section) return false;
        if (entity is DBText) return false;

        if (entity is Line) return false;
        if (entity is Circle) return false;
        if (entity is MText) return false;

        if (entity is AttributeDefinition) return false;

        return true;
    }

    #endregion

    #region Core functionality
   
    /// <summary>
    /// Update, UpdateAll and SyncCameraView do their work only in Play.
    /// </summary>
    public LiveSyncState CurrentState { get; set; }

    public bool IsValid 
    {
        get { return liveDocument != null && !liveDocument.IsClosing(); }
    }

    /// <summary>
    /// Returns false with nothing changed when the block editor is open or the drawing is unnamed.
    /// If CreateDocument fails, document is already assigned but the state stays Stop.
    /// </summary>
    public bool Start(Document doc, OptionsLive liveOptions)
    {
        if (AcAeUtilities.IsInBlockEditor())
            return false;

        if (!doc.IsNamedDrawing)
            return false;

        document = doc;

        LorderoPlugin.SetStatusText("LiveSync: starting...", true, true);
        // Converts forward slashes so the path handed to LiveSync uses backslash separators only.
        string filepath = doc.Name.Replace("/", "\\");
        liveDocument = LiveSync.CreateDocument(filepath, 5000);
        if (liveDocument == null)
            return false;

        // Times everything from the unit scale through the initial full load; SendStats reports
        // the result.
        Stopwatch stopwatch = new Stopwatch(); stopwatch.Start();

        // The scale is set before UpdateAll so the first load is already in meters.
        LoadScaleFactor(doc);

        Database currentDb = document.Database;
        // The handlers only queue IDs; nothing is sent to LiveSync until Update runs.
        currentDb.ObjectAppended += new ObjectEventHandler(OnObjectAppended);
        currentDb.ObjectErased += new ObjectErasedEventHandler(OnObjectErased);
        currentDb.ObjectModified += new ObjectEventHandler(OnObjectModified);
        liveOverrule = new LiveDisplayOverrule();

        materialManager.Init(doc, liveDocument, liveOptions.ColorAsMaterial);
        geometryManager.Init(doc, liveDocument, liveOptions.ColorAsMaterial, liveOptions.MaxFacetRes, liveOptions.UseUCS);
        databaseHelper.Init(doc);

        // Must come before UpdateAll, which returns immediately unless the state is Play.
        CurrentState = LiveSyncState.Play;
        lastCameraView = null;

        ucsEnabled = liveOptions.UseUCS;
        // When UcsBuiltIn accepts the editor's UCS, both the seen UCS and the active UCS start
        // from it and the geometry manager loads it; otherwise both start as identity.
        // IsUCSChanged compares against these values later.
        if (databaseHelper.UcsBuiltIn(document.Editor.CurrentUserCoordinateSystem))
        {
            ucsCurrent = document.Editor.CurrentUserCoordinateSystem;
            ucsActive  = document.Editor.CurrentUserCoordinateSystem;
            geometryManager.LoadUCS();
        }
        else
        {
            ucsCurrent = Matrix3d.Identity;
            ucsActive = Matrix3d.Identity;
        }

        inBlockEditMode = false;
        useUCS = liveOptions.UseUCS;

        UpdateAll();

        stopwatch.Stop();

        // Runs after the load so the reported vertex count covers the full scene.
        SendStats(stopwatch.ElapsedMilliseconds, filepath, liveOptions.CameraSyncOnStart);

        LorderoPlugin.PrintMesage("LiveSync has been started.");
        LorderoPlugin.SetStatusText("", false, false);

        // Register our overrule class
        Overrule.AddOverrule(RXObject.GetClass(typeof(DBObject)), liveOverrule, false);

        // Enable overruling
        Overrule.Overruling = true;

        return true;
    }

    /// <summary>
    /// Undoes Start: unsubscribes the handlers, clears the managers, deletes the LiveSync document,
    /// empties the ID sets and unregisters the overrule.
    /// </summary>
    public void Stop()
    {
        if (CurrentState == LiveSyncState.Stop)
            return;

        if (document != null && document.Database != null)
        {
            Database currentDb = document.Database;
            // A new delegate over the same method and instance compares equal to the one added in
            // Start, so this removes that subscription.
            currentDb.ObjectAppended -= new ObjectEventHandler(OnObjectAppended);
            currentDb.ObjectErased -= new ObjectErasedEventHandler(OnObjectErased);
            currentDb.ObjectModified -= new ObjectEventHandler(OnObjectModified);
        }

        geometryManager.Clear();
        materialManager.Clear();
        databaseHelper.Clear();

        if (liveDocument != null)
            LiveSync.DeleteDocument(ref liveDocument);
        EntityIdsCacheClear();

        document = null;
        lastCameraView = null;

        CurrentState = LiveSyncState.Stop;

        LorderoPlugin.PrintMesage("LiveSync has been stopped.");

        // Unregister our overrule class
        Overrule.RemoveOverrule(RXObject.GetClass(typeof(DBObject)), liveOverrule);
        // Disposed only after it has been removed from the overrule registry.
        liveOverrule.Dispose();
        liveOverrule = null;
    }

    /// <summary>
    /// Only Play and Pause are switched; in Stop nothing happens. The handlers stay subscribed
    /// while paused and Update returns early, so IDs keep piling up until the next Update after
    /// resuming.
    /// </summary>
    public void PauseResume()
    {
        switch(CurrentState)
        {
            case LiveSyncState.Play:
                CurrentState = LiveSyncState.Pause;
                LorderoPlugin.PrintMesage("LiveSync has been paused.");
                break;

            case LiveSyncState.Pause:
                CurrentState = LiveSyncState.Play;
                LorderoPlugin.PrintMesage("LiveSync has been resumed.");

                // check if ucs has changed
                if (IsUCSChanged())
                {
                    geometryManager.LoadUCS();
                    UpdateAll();
                }
                else
                {
                    SyncCameraView();
                }
                break;
        }
    }

    /// <summary>
    /// Guards run in order: state, block editor, active document. The block-editor check also
    /// queues the edited block's entities when the editor has just closed, so it must run even when
    /// nothing else changed.
    /// </summary>
    public void Update()
    {
        if (CurrentState != LiveSyncState.Play)
            return;

        if (IsInBlockEditorMode())
            return;

        if (Application.DocumentManager.MdiActiveDocument != document)
            return;

        // check if ucs has changed, in this case update completly
        if (IsUCSChanged())
        {
            geometryManager.LoadUCS();
            UpdateAll();
            return;
        }

        try
        {
            ICollection<ObjectId> entityAdded = null, entityRemoved = null;
            // Style and layer changes are expanded into the entities that use them and merged into
            // EntityModifiedIds, together with entities the overrule flagged.
            if (StyleModifiedIds.Count != 0)
            {
                databaseHelper.CollectByModifiedStyle(EntityModifiedIds, StyleModifiedIds);
            }
            if (LayerModifiedIds.Count != 0)
            {
                databaseHelper.CollectByModifiedLayers(EntityModifiedIds, LayerModifiedIds);
            }
            if (liveOverrule.IsModified)
            {
                liveOverrule.CollectModifiedEntities(EntityModifiedIds);
            }
            // Modified entities go into both lists, so they are removed and then reloaded.
            // Example: added {A}, modified {B}, removed {C} gives entityRemoved {C,B} and
            // entityAdded {A,B}; removal runs first, so B is replaced rather than duplicated.
            if (EntityAddedIds.Count != 0 || EntityModifiedIds.Count != 0)
            {
                entityAdded = EntityAddedIds.Union(EntityModifiedIds).ToList();
            }
            if (EntityRemovedIds.Count != 0 || EntityModifiedIds.Count != 0)
            {
                entityRemoved = EntityRemovedIds.Union(EntityModifiedIds).ToList();
            }

            // block overruling (modified objects may be set to visible)
            if (liveOverrule != null)
                liveOverrule.IsEnabled = false;

            // A transaction is opened only when something changed. CommitTransaction below runs in
            // either case.
            if (entityAdded != null || entityRemoved != null || MaterialAddedIds.Count != 0)
                geometryManager.StartTransaction(250);

            if (MaterialAddedIds.Count() != 0)
                materialManager.LoadMaterials(MaterialAddedIds);

            if (entityRemoved != null)
                geometryManager.RemoveEntities(entityRemoved);

            if (entityAdded != null)
                geometryManager.LoadEntities(entityAdded);

            geometryManager.CommitTransaction();
        }
        catch (System.Exception)
        {
        }

        // Runs whether or not the block above threw, so IDs from a failed pass are dropped rather
        // than retried on the next Update.
        EntityIdsCacheClear();

        // enable overruling
        if (liveOverrule != null)
            liveOverrule.IsEnabled = true;
    }

    /// <summary>
    /// Full rebuild in Play only: discards all pending IDs, resets the scene and reloads every
    /// entity with the overrule disabled.
    /// </summary>
    public void UpdateAll()
    {
        if (CurrentState != LiveSyncState.Play)
            return;

        try
        {
            EntityIdsCacheClear();

            // block overruling (modified objects may be set to visible)
            if (liveOverrule != null)
                liveOverrule.IsEnabled = false;

            geometryManager.ResetScene();
            geometryManager.LoadEntities();

            geometryManager.CommitTransaction();
        }
        catch (System.Exception)
        {
        }

        // enable overruling
        if (liveOverrule != null)
            liveOverrule.IsEnabled = true;
    }

    /// <summary>
    /// Does nothing outside an export, since progressMeter is set only by SaveAsCollada. DoEvents
    /// pumps the message loop so the meter repaints, and the wait cursor is reapplied afterwards.
    /// </summary>
    protected void StepMeter(string label = "")
    {
        if (progressMeter != null)
        {
            progressMeter.MeterProgress();
            System.Windows.Forms.Application.DoEvents();
            Cursor.Current = Cursors.WaitCursor;
        }
    }

    /// <summary>
    /// Works regardless of CurrentState. It returns false only in the block editor or when the
    /// temporary document cannot be created, and in the latter case the meter and cursor are
    /// restored first.
    /// </summary>
    public bool SaveAsCollada(Document doc, OptionsExporter exporterOptions)
    {
        if (AcAeUtilities.IsInBlockEditor())
            return false;

        Cursor.Current = Cursors.WaitCursor;
        progressMeter = new ProgressMeter();
        progressMeter.SetLimit(15);
        progressMeter.Start("Exporting COLLADA file");
        System.Threading.Thread.Sleep(500);
        StepMeter();

        // The export uses its own temporary document, which replaces whatever liveDocument held
        // before and is deleted once the file is saved.
        liveDocument = LiveSync.CreateDocument("TemporaryColladaDocument", 5000);
        if (liveDocument == null)
        {
            progressMeter.Stop();
            progressMeter = null;
            Cursor.Current = Cursors.Default;
            return false;
        }
        LoadScaleFactor(doc);
        StepMeter();

        // The managers are re-initialized with the exporter's options and the temporary document.
        materialManager.Init(doc, liveDocument, exporterOptions.ColorAsMaterial);
        geometryManager.Init(doc, liveDocument, exporterOptions.ColorAsMaterial, exporterOptions.MaxFacetRes, exporterOptions.UseUCS);
        // Unlike Start, the UCS is loaded here without the UcsBuiltIn check.
        geometryManager.LoadUCS();
        StepMeter();

        geometryManager.ResetScene();
        geometryManager.LoadEntities();
        StepMeter();
        
        // prepare entity nad material geometries for collada export
        geometryManager.PrepareForExport();

        LiveSyncColladaSettings colladaSettings = new LiveSyncColladaSettings(exporterOptions.FilePath, exporterOptions.CollectTextures,
                                                                              exporterOptions.ExportNodes, exporterOptions.OptimizeGeometry);
        colladaSettings.SetPluginName("LorderoLiveSyncForAutoCAD v" + LorderoPlugin.AssemblyBuildVersion);
    
        if (exporterOptions.ExportNodes)
        {
            // Each node is a float array passed to the settings one by one.
            List<float[]> nodesList = geometryManager.GetNodes();
            for (int i = 0; i < nodesList.Count; ++i)
                colladaSettings.AddNode(nodesList[i]);
        }

        // Every progress callback advances the meter by one step, whatever the reported state or
        // value.
        colladaSettings.ProgressEvent += (LiveSyncColladaState state, float progress) => StepMeter();

        liveDocument.SaveAsCollada(colladaSettings);
        LiveSync.DeleteDocument(ref liveDocument);

        // Setting progressMeter to null makes any later StepMeter call a no-op.
        if (progressMeter != null)
        {
            // reset variables
            progressMeter.Stop();
            progressMeter = null; 

            LorderoPlugin.PrintMesage("Collada file has been saved: " + exporterOptions.FilePath);
            LorderoPlugin.SetStatusText("", true, false);
            Cursor.Current = Cursors.Default;
        }

        return true;
    }

    /// <summary>
    /// Uses the supplied view, or fetches the 3D view of the viewport named by CVPORT. Only a view
    /// fetched here is disposed at the end.
    /// </summary>
    public void SyncCameraView(View currentView = null)
    {
        if (CurrentState != LiveSyncState.Play)
            return;

        Document curDoc = Application.DocumentManager.MdiActiveDocument;
        if (curDoc == null)
            return;

        View actView = currentView;
        if (actView == null)
        {
            int activeViewportNumber = Convert.ToInt32(Application.GetSystemVariable("CVPORT"));
            actView = curDoc.GraphicsManager.GetCurrent3dAcGsView(activeViewportNumber);
            if (actView == null)
                return;
        }
        bool isPerspectiveProjection = actView.IsPerspective;

        // The direction runs from camera to target, so its length is the focal distance used
        // below.
        Vector3d cameraPos = new Vector3d(actView.Position.X, actView.Position.Y, actView.Position.Z);
        Vector3d cameraDir = new Vector3d(actView.Target.X - actView.Position.X, actView.Target.Y - actView.Position.Y, actView.Target.Z - actView.Position.Z);

        double fov = 0.0;
        double cliping_near = 0.0;
        double cliping_far = 1000.0;
        double width = actView.FieldWidth;
        double height = actView.FieldHeight;
        double focalDist = cameraDir.Length;
        // For perspective, fov = 2·atan(height / (2·distance)); for example, height 2 and distance
        // 1 give 2·atan(1), which is 90°.
        if (isPerspectiveProjection)
            fov = 2.0 * Math.Atan(height / (2.0 * focalDist)) * RAD2DEG;
        else
            fov = 50.0; // to be on the safe side

        // Only the UCS origin is subtracted; the UCS rotation is not applied to the camera.
        if (ucsEnabled)
        {
            Point3d origo = ucsCurrent.CoordinateSystem3d.Origin;
            cameraPos -= new Vector3d(origo.X, origo.Y, origo.Z);
        }

        // Converts to meters; in a millimetre drawing (factor 0.001), a position of 5000 becomes
        // 5.
        cameraDir = cameraDir.MultiplyBy(scaleFactor);
        cameraPos = cameraPos.MultiplyBy(scaleFactor);
        width  *= scaleFactor;
        height *= scaleFactor;

        // set cam params
        LiveSyncCameraView lscView = new LiveSyncCameraView();
        // Y and Z are passed swapped for position, direction and up vector.
        lscView.SetPosition((float)cameraPos.X, (float)cameraPos.Z, (float)cameraPos.Y);
        lscView.SetDirection((float)cameraDir.X, (float)cameraDir.Z, (float)cameraDir.Y);
        lscView.SetUpVector((float)actView.UpVector.X, (float)actView.UpVector.Z, (float)actView.UpVector.Y);
        lscView.SetFov((float)fov);

        // projection type must be set BEFORE applying matrix transformation
        if (isPerspectiveProjection)
        {
            lscView.SetType(LiveSyncCameraView.Type.Perspective);
            lscView.ComputeLookAt();
        }
        else 
        { 
            // AutoCAD clip distances are measured from the target, so they are converted to
            // distances from the camera and clamped at zero. Example: focal distance 10 and back
            // clip −5 give far = 15·scale; front clip 3 gives near = 7·scale. With back clipping
            // off, far stays 1000, unscaled.
            if (actView.EnableBackClip)
                cliping_far = (focalDist - actView.BackClip) * scaleFactor;
            if (actView.EnableFrontClip)
                cliping_near = (focalDist - actView.FrontClip) * scaleFactor;
            if (cliping_near < 0.0) cliping_near = 0.0;
            if (cliping_far < 0.0) cliping_far = 0.0;

            lscView.SetType(LiveSyncCameraView.Type.OrthographicView);
                       
            // sync zoom as well? for now ignore this problem
            lscView.SetOrthographicView((float)cliping_near, (float)cliping_far, (float)width, (float)height);
        }

        // notify LiveSync about the camera change        
        if (lastCameraView == null || lastCameraView != lscView)
        {
            lastCameraView = lscView;
            liveDocument.SetView(lscView);
        }

        // lastCameraView is never null at this point, so this always sets isCameraSyncing to true.
        isCameraSyncing = (lastCameraView != null);

        // dispose view
        if (currentView == null)
            actView.Dispose();
    }

    /// <summary>
    /// Clearing lastCameraView makes the next SyncCameraView send its view again.
    /// </summary>
    public void StopCameraSync()
    {
        if (!isCameraSyncing)
            return;

        isCameraSyncing = false;

        lastCameraView = null;
        if (liveDocument != null)
            liveDocument.ReleaseView();
    }

    #endregion

    #region Runtime functions

    /// <summary>
    /// Materials are queued; layers go straight to the database helper; drawables of geometry type
    /// are queued as added entities. Anything else is ignored.
    /// </summary>
    void OnObjectAppended(object sender, ObjectEventArgs ev)
    {
        DBObject dbObj = ev.DBObject;
        ObjectId objId = dbObj.ObjectId;
        if (dbObj is Material)
        {
            MaterialAddedIds.Add(objId);
        }
        else if (dbObj as LayerTableRecord != null)
        {
            LayerTableRecord layer = dbObj as LayerTableRecord;
            databaseHelper.LayerAdded(layer);
        }
        else if (dbObj.Drawable != null && dbObj.Drawable.DrawableType == DrawableType.Geometry)
        {
            EntityAddedIds.Add(objId);
        }
    }
    /// <summary>
    /// Removing an erased entity from the added and modified sets matters because Update unions
    /// modified IDs into the reload list; otherwise an erased entity could be reloaded.
    /// </summary>
    void OnObjectErased(object sender, ObjectErasedEventArgs ev)
    {
        DBObject dbObj = ev.DBObject;
        ObjectId objId = dbObj.ObjectId;
        if (dbObj is Material)
        {
            if (MaterialAddedIds.Contains(objId))
                MaterialAddedIds.Remove(objId);
            return;
        }
        else if (dbObj as LayerTableRecord != null)
        {
            LayerTableRecord layer = dbObj as LayerTableRecord;
            databaseHelper.LayerRemoved(layer);
        }
        else if (dbObj.Drawable != null && dbObj.Drawable.DrawableType == DrawableType.Geometry)
        {
            EntityRemovedIds.Add(objId);

            EntityAddedIds.Remove(objId);   // not needed, but safer ...
            EntityModifiedIds.Remove(objId);    // not needed, but safer ...
        }
    }
    /// <summary>
    /// The type tests run in order, so an object with a geometry drawable is never treated as an
    /// AEC style.
    /// </summary>
    void OnObjectModified(object sender, ObjectEventArgs ev)
    {
        DBObject dbObj = ev.DBObject;
        ObjectId objId = dbObj.ObjectId;
        Material material = dbObj as Material;
        if (material != null)
        {
            // A material already queued as new will be fully loaded anyway.
            if (MaterialAddedIds.Contains(material.ObjectId))
                return ;
            // The ObjectId's hash code is the key checked against the material manager.
            ulong materialID = (ulong)objId.GetHashCode();
            // A known material with nothing else pending is updated in place, its entities are
            // marked modified and Update runs at once. Otherwise it is queued for LoadMaterials.
            if (MaterialAddedIds.Count == 0 && materialManager.HasMaterial(materialID))
            {
                geometryManager.UpdateMaterial(materialID, material);
                geometryManager.CollectModifiedByMaterialID(EntityModifiedIds, materialID);
                Update();
            }
            else { MaterialAddedIds.Add(objId); }
        }
        else if (dbObj as LayerTableRecord != null) 
        {
            LayerModifiedIds.Add(dbObj.ObjectId);
        }
        else if (dbObj.Drawable != null && dbObj.Drawable.DrawableType == DrawableType.Geometry)
        {
            EntityModifiedIds.Add(objId);
        }
        else if (databaseHelper.IsAECStyle(dbObj))
        {
            StyleModifiedIds.Add(dbObj.ObjectId);
        }
    }

    #endregion

    #region Dictionary handling functions

    /// <summary>
    /// Converts from the drawing's INSUNITS to meters (millimetres give 0.001) and passes the
    /// factor to both managers.
    /// </summary>
    void LoadScaleFactor(Document doc)
    {
        if (doc != null)
        {
            Database currentDb = doc.Database;
            scaleFactor = (float)UnitsConverter.GetConversionFactor(currentDb.Insunits, UnitsValue.Meters);

            if (geometryManager != null) geometryManager.ScaleFactor = scaleFactor;
            if (materialManager != null) materialManager.ScaleFactor = scaleFactor;
        }
    }

    /// <summary>
    /// HashSets, so adding an ID that is already queued changes nothing.
    /// </summary>
    void EntityIdsCacheInit()
    {
        EntityAddedIds = new HashSet<ObjectId>();
        EntityModifiedIds = new HashSet<ObjectId>();
        EntityRemovedIds = new HashSet<ObjectId>();

        StyleModifiedIds = new HashSet<ObjectId>();
        LayerModifiedIds = new HashSet<ObjectId>();

        MaterialAddedIds = new HashSet<ObjectId>(); 
    }

    /// <summary>
    /// Also clears the overrule's own record of modified entities.
    /// </summary>
    void EntityIdsCacheClear()
    {
        // optimzed ID collections
        EntityAddedIds.Clear();
        EntityModifiedIds.Clear();
        EntityRemovedIds.Clear();

        StyleModifiedIds.Clear();
        LayerModifiedIds.Clear();

        MaterialAddedIds.Clear();

        if (liveOverrule != null)
            liveOverrule.Clear();
    }

    #endregion

    #region Data members

    /// <summary>
    /// Declared as ICollection but always created as HashSets in EntityIdsCacheInit.
    /// </summary>
    protected ICollection<ObjectId> EntityAddedIds, EntityModifiedIds, EntityRemovedIds;
    protected ICollection<ObjectId> StyleModifiedIds, LayerModifiedIds, MaterialAddedIds;

    protected LiveSyncDocument liveDocument;
    protected GeometryManager geometryManager;
    protected MaterialManager materialManager;
    protected DatabaseHelper databaseHelper;
    protected Document document;

    protected bool ucsEnabled, isCameraSyncing;

    protected LiveSyncCameraView lastCameraView;

    protected float scaleFactor = 1.0f;   // from drawing unit to LSync scene (m) 
    /// <summary>
    /// ucsCurrent is the editor UCS last seen; ucsActive is the UCS the scene was last loaded with.
    /// </summary>
    protected Matrix3d ucsCurrent = Matrix3d.Identity;
    protected Matrix3d ucsActive = Matrix3d.Identity;

    /// <summary>
    /// inBlockEditMode holds the result of the previous poll. BlockEditName is the block being
    /// edited, or empty when none is.
    /// </summary>
    protected bool inBlockEditMode;
    protected string BlockEditName = "";
    protected bool useUCS = true;

    protected LiveDisplayOverrule liveOverrule;
    protected ProgressMeter progressMeter;

    #endregion

    #region Block handling (block edit)

    /// <summary>
    /// Records the block name on the first poll inside the editor. On the first poll after leaving,
    /// it queues entities found by that block name as modified and forgets the name. Returns the
    /// current editor state.
    /// </summary>
    bool IsInBlockEditorMode()
    {
        bool isInBlockEditor = AcAeUtilities.IsInBlockEditor();
        if (isInBlockEditor && BlockEditName == "")
            BlockEditName = AcAeUtilities.GetBlockName();

        if (inBlockEditMode && !isInBlockEditor)
        {
            // collect modified entitites                                
            databaseHelper.CollectByBlockName(EntityModifiedIds, BlockEditName);
            BlockEditName = "";
        }

        inBlockEditMode = isInBlockEditor;

        return isInBlockEditor;
    }

    #endregion

    #region Helper functions

    /// <summary>
    /// Always false when UCS use is off. Otherwise it reports a change once, updating the stored
    /// matrices so the next call returns false until the UCS moves again.
    /// </summary>
    protected bool IsUCSChanged()
    {
        bool isChanged = false;

                // check if ucs has changed, in this case update completly
        if (ucsEnabled && document != null && document.Editor != null && ucsCurrent != document.Editor.CurrentUserCoordinateSystem)
        {
            ucsCurrent = document.Editor.CurrentUserCoordinateSystem;
            if (ucsActive != ucsCurrent)
            {
                ucsActive = ucsCurrent;
                isChanged = true;
            }
        }

        return isChanged;
    }

    #endregion

    /// <summary>
    /// Builds a JSON object by hand. String values carry their own quotes and numbers do not,
    /// giving for example {"toolName":"AutoCAD",…,"cameraSync":1}. Only a hash of the file name is
    /// included.
    /// </summary>
    void SendStats(long initTime, string fileName, bool cameraSync)
    {
        Dictionary<string, string> stats = new Dictionary<string, string>();
        stats.Add("toolName", "\"AutoCAD\"");
        stats.Add("toolVersion", "\"" + LorderoPlugin.AutoCADNumber + "\"");
        stats.Add("format", "\"LS\"");
        stats.Add("pluginVersion", "\"" + LorderoPlugin.AssemblyBuildVersion + "\"");
        stats.Add("fileNameCrc", LiveSyncUtils.HashString(fileName).ToString());
        stats.Add("vertexCount", geometryManager.VertexCount.ToString());
        stats.Add("time", initTime.ToString());
        stats.Add("cameraSync", (cameraSync ? "1" : "0"));

        string statsDesc = "";
        string sep = "{";
        foreach (var e in stats)
        {            
            statsDesc += sep + "\"" + e.Key + "\":" + e.Value;
            sep = ",";
        }
        statsDesc += "}";

        if (liveDocument != null)
            liveDocument.SetStats(statsDesc);
    }
}
// --------------------------------------------------------------------------
} //namespace
