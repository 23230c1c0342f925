/*
 * Builds renderable meshes from the visible entities in an AutoCAD drawing's model space. Each
 * entity is drawn through the custom LiveWorldDraw and LiveViewportDraw contexts, which call back
 * into DrawMesh and DrawShell. Each draw call becomes a sub-geometry, grouped per entity and per
 * resolved material, and the materials it touches are recorded in affectedMaterials.
 * MergeGeometries later concatenates all geometries of a material into one mesh and hands it to
 * that material's live surface. A worker thread merges in 100 ms slices, while edit calls pause it
 * through StartTransaction's mutex and hand work back with CommitTransaction. Init must run before
 * loading, and Clear stops the worker and drops all scene state.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Numerics;
using System.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.DatabaseServices.Filters;
using Autodesk.AutoCAD.DatabaseServices.Styles;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using System.Threading.Tasks;

namespace LiveSyncForAutoCAD
{
	using LiveSyncNET;

	/// <summary>
	/// Holds the scene, the material bookkeeping and the worker thread. Its state is shared between
	/// the caller's thread and the worker, and dataMutex guards it.
	/// </summary>
	public class GeometryManager
	{
		protected LiveSyncDocument liveDocument;
		protected MaterialManager materialManager;
		/// <summary>
		/// These are the draw contexts passed to Entity.WorldDraw and ViewportDraw. Init points
		/// their geometry back at this manager, and block loading pushes and pops the same
		/// transform on both so they stay in step.
		/// </summary>
		protected LiveWorldDraw worldDraw;
		protected LiveViewportDraw viewDraw;

		/// <summary>
		/// Multiplies entity extents and is passed to every CAD geometry and to SetWorldTransform.
		/// The constructor sets it to 1.
		/// </summary>
		public float ScaleFactor { get; set; }
		/// <summary>
		/// Sums the vertex counts of every sub-geometry added. Only ResetScene sets it back to
		/// zero, and deleting entities does not lower it.
		/// </summary>
		public ulong VertexCount { get; set; }

		protected bool ucsEnabled;
		/// <summary>
		/// Holds the inverse of the current UCS, set by LoadUCS. It is applied only to top-level
		/// entities and only when ucsEnabled.
		/// </summary>
		protected Matrix3d ucsTransform = Matrix3d.Identity;
		protected bool useColorAsMaterial;

		protected Document document;
		/// <summary>
		/// This is the open-close transaction of the running LoadEntities. LoadObject reads layers
		/// and block records through it, so LoadObject only works inside LoadEntities.
		/// </summary>
		protected Transaction dbTransaction;

		/// <summary>
		/// Lists the materials whose merged mesh must be rebuilt. AddCADGeometry and
		/// DeleteLorderoEntity add to it, and MergeGeometries, UpdateMaterial and DeleteMaterial
		/// remove from it.
		/// </summary>
		protected HashSet<ulong> affectedMaterials = new HashSet<ulong>();
		/// <summary>
		/// Maps each material id to the per-entity geometries that use it. MergeGeometries
		/// concatenates one set into one mesh.
		/// </summary>
		protected Dictionary<ulong, HashSet<LorderoGeometry>> materialIdToLorderoGeometry = new Dictionary<ulong, HashSet<LorderoGeometry>>();
		/// <summary>
		/// Holds every created entity, both roots and nested block children. GetNodes reads their
		/// transforms from here.
		/// </summary>
		protected HashSet<LorderoEntity> lorderoEntities = new HashSet<LorderoEntity>();
		/// <summary>
		/// Keyed by ObjectId.GetHashCode(), so RemoveEntities and DeleteLorderoEntity must use the
		/// same key.
		/// </summary>
		protected Dictionary<int, LorderoEntity> rootEntities = new Dictionary<int, LorderoEntity>();
		/// <summary>
		/// Points to the entity whose draw is running. The draw callbacks attach geometry to it and
		/// do nothing while it is null.
		/// </summary>
		protected LorderoEntity currentLorderoEntity = null;

		/// <summary>
		/// The worker sets this around MergeGeometries. StartTransaction waits up to 50 × 100 ms
		/// for it to drop before it tries the mutex.
		/// </summary>
		protected bool isMergerActive;
		protected bool asyncEnabled = true;
		/// <summary>
		/// asyncProcessing means the worker may merge now. Every edit call clears it, which also
		/// makes a running merge stop early.
		/// </summary>
		protected bool asyncProcessing = true;
		protected Thread asyncThread;
		/// <summary>
		/// Tracks whether this object holds dataMutex. Mutex is owned by a thread, so the release
		/// has to happen on the thread that took it, dataMutexOwner.
		/// </summary>
		protected bool dataMutexLocked = false;
		protected Thread dataMutexOwner;
		protected System.Threading.Mutex dataMutex;

		/// <summary>
		/// Sets only the scale and the material manager. Init must follow before anything is
		/// loaded.
		/// </summary>
		public GeometryManager(MaterialManager mm)
		{
			ScaleFactor = 1.0f;
			materialManager = mm;
		}

		~GeometryManager()
		{
			// Clear runs here on the finalizer thread, so a mutex held by another thread is only
			// marked unlocked, not released.
			Clear();
		}

		/// <summary>
		/// Clears everything, then creates a fresh worker thread and mutex. The thread is not
		/// started until CommitTransaction. maxFacetRes is passed to both draw contexts.
		/// </summary>
		public void Init(Document doc, LiveSyncDocument liveDoc, bool colorAsMaterial = true, double maxFacetRes = 1.0, bool useUCS = false)
		{
			Clear();

			document = doc;
			liveDocument = liveDoc;
			ucsEnabled = useUCS;
			ucsTransform = Matrix3d.Identity;
			useColorAsMaterial = colorAsMaterial;
			asyncEnabled = true;
			// The worker stays idle until CommitTransaction hands it work.
			asyncProcessing = false;
			isMergerActive = false;

			asyncThread = new Thread(WorkerProcedure);
			dataMutexLocked = false;
			dataMutex = new System.Threading.Mutex();

			worldDraw = new LiveWorldDraw(maxFacetRes);
			viewDraw = new LiveViewportDraw(maxFacetRes);

			((LiveWorldGeometry)worldDraw.Geometry).GeometryManager = this;
			((LiveViewportGeometry)viewDraw.Geometry).GeometryManager = this;
		}

		public void Clear()
		{
			// With both flags false, the worker loop exits at its next check, and a running merge
			// stops appending.
			asyncEnabled = false;
			asyncProcessing = false;
			// The mutex is released before the join. Otherwise the worker could block on WaitOne
			// forever and Join would never return. Another thread, such as the finalizer's, does
			// not own it and cannot release it.
			if (dataMutexLocked)
			{
				if (dataMutex != null && dataMutexOwner == Thread.CurrentThread)
				{
					dataMutex.ReleaseMutex();
				}
				dataMutexLocked = false;
			}
			// A thread that was never started is not alive, so Join is reached only for a worker
			// that CommitTransaction started.
			if (asyncThread != null && asyncThread.IsAlive)
			{
				asyncThread.Join();
			}
			if (dataMutex != null)
			{
				dataMutex.Dispose();
			}
			asyncThread = null;
			dataMutex = null;

			// After Clear the document and draw contexts are gone, so Init is needed before the
			// next load.
			document = null;
			worldDraw = null;
			viewDraw = null;

			ResetScene();
		}

		/// <summary>
		/// Drops entities, geometry groups and pending materials. Materials held by materialManager
		/// and their live surfaces are untouched.
		/// </summary>
		public void ResetScene()
		{
			affectedMaterials.Clear();
			materialIdToLorderoGeometry.Clear();
			lorderoEntities.Clear();
			rootEntities.Clear();
			currentLorderoEntity = null;

			VertexCount = 0;
		}

		public bool NeedUpdate()
		{
			// Becomes true once any material is waiting for a merge. CommitTransaction uses it to
			// decide whether to wake the worker.
			return ( affectedMaterials.Count != 0);
		}

		/// <summary>
		/// Walks model space and loads each entity through the recursive LoadObject. A null
		/// filterIds loads every entry. A root that is already loaded must be removed first with
		/// RemoveEntities, because CreateLorderoEntity adds roots with Dictionary.Add, which throws
		/// on a repeated key.
		/// </summary>
		public void LoadEntities(ICollection<ObjectId> filterIds = null)
		{
			// The lock is taken only while the worker may be merging. Otherwise the method runs
			// without acquiring it.
			if (asyncProcessing)
			{
				StartTransaction(250);
			}
			Database db = document.Database;

			// An open-close transaction is used only for reading. It is disposed at the end, even
			// when loading throws, but never committed.
			dbTransaction = db.TransactionManager.StartOpenCloseTransaction();
			try
			{
				BlockTable blockTable = dbTransaction.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
				BlockTableRecord modelSpace = dbTransaction.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForRead) as BlockTableRecord;
				foreach (ObjectId dbObjectId in modelSpace)
				{
					if (filterIds == null || filterIds.Contains(dbObjectId))
					{
						DBObject dbObject = dbTransaction.GetObject(dbObjectId, OpenMode.ForRead);
						LoadObject(dbObject);
					}
				}
			}
			finally
			{
				dbTransaction.Dispose();
			}
		}

		/// <summary>
		/// Finds roots by ObjectId hash code and deletes them together with their nested children.
		/// Ids that are not loaded roots, including block children, are ignored.
		/// </summary>
		public void RemoveEntities(ICollection<ObjectId> removedIds)
		{
			if (asyncProcessing)
			{
				StartTransaction(250);
			}
			LorderoEntity lorderoEntity = null;
			foreach (ObjectId dbObjectId in removedIds)
			{
				if (rootEntities.TryGetValue(dbObjectId.GetHashCode(), out lorderoEntity))
				{
					DeleteLorderoEntity(lorderoEntity);
				}
			}
		}

		public void LoadUCS()
		{
			if (document != null && document.Editor != null)
			{
				// The inverse maps world coordinates into the current UCS. LoadUCS must run before
				// LoadEntities for the result to affect loaded entities.
				ucsTransform = document.Editor.CurrentUserCoordinateSystem.Inverse();
			}
			else
			{
				ucsTransform = Matrix3d.Identity;
			}
		}

		/// <summary>
		/// Runs an unbounded merge on the caller's thread. asyncProcessing is set first because
		/// MergeGeometries skips all work while it is false. No mutex is taken here.
		/// </summary>
		public void PrepareForExport()
		{
			asyncProcessing = true;
			if (materialManager.NeedUpdate())
			{
				materialManager.UpdateMaterials();
			}

			MergeGeometries();
		}

		/// <summary>
		/// Returns one 16-float matrix per entity that has geometry, in HashSet enumeration order.
		/// </summary>
		public List<float[]> GetNodes()
		{
			var nodes = new List<float[]>();
			foreach (var entity in lorderoEntities)
			{
				if (entity.geometries.Count != 0)
				{
					// Row-major copy of the entity's world transform, M11..M44. Entities without
					// geometry are skipped, so list indices do not match lorderoEntities order.
					nodes.Add(new float[16] {
						entity.worldTransform.M11,
						entity.worldTransform.M12,
						entity.worldTransform.M13,
						entity.worldTransform.M14,
						entity.worldTransform.M21,
						entity.worldTransform.M22,
						entity.worldTransform.M23,
						entity.worldTransform.M24,
						entity.worldTransform.M31,
						entity.worldTransform.M32,
						entity.worldTransform.M33,
						entity.worldTransform.M34,
						entity.worldTransform.M41,
						entity.worldTransform.M42,
						entity.worldTransform.M43,
						entity.worldTransform.M44,
					});
				}
			}

			return nodes;
		}

		/// <summary>
		/// When the material manager accepts the update, the id leaves affectedMaterials, so the
		/// next merge does not rebuild that mesh.
		/// </summary>
		public void UpdateMaterial(ulong materialID, Material material)
		{
			if (asyncProcessing)
			{
				StartTransaction(250);
			}
			if (materialManager.UpdateMaterial(materialID, material))
			{
				affectedMaterials.Remove(materialID);
			}
		}

		public bool DeleteMaterial(ulong materialID)
		{
			if (asyncProcessing)
			{
				StartTransaction(250);
			}
			if (materialManager.DeleteMaterial(materialID))
			{
				affectedMaterials.Remove(materialID);
				return true;
			}
			return false;
		}

		/// <summary>
		/// Scans only root entities and appends the objectID of each root that reports the
		/// material. Returns true when at least one was added.
		/// </summary>
		public bool CollectModifiedByMaterialID(ICollection<ObjectId> entityModifiedIds, ulong materialID)
		{
			bool ret = false;
			foreach (var pair in rootEntities)
			{
				LorderoEntity entity = pair.Value;
				if (entity.ContainsMaterial(materialID))
				{
					entityModifiedIds.Add(entity.objectID);
					ret = true;
				}
			}
			return ret;
		}

		/// <summary>
		/// Clearing asyncProcessing first stops the worker from starting a new merge and makes a
		/// running one break out. The method then waits for isMergerActive for up to about 5 s,
		/// then for the mutex for up to dwLockTimeMs. It returns false on timeout. While the lock
		/// is held, further calls return true at once.
		/// </summary>
		public bool StartTransaction(int dwLockTimeMs = 250)
		{
			asyncProcessing = false;
			if (!dataMutexLocked)
			{
				for (int r = 50; isMergerActive && r > 0; --r)
				{
					Thread.Sleep(100);
				}
				dataMutexLocked = dataMutex.WaitOne(dwLockTimeMs);
				// The owner is recorded so that Clear releases the mutex only from this same
				// thread.
				dataMutexOwner = Thread.CurrentThread;
			}
			return dataMutexLocked;
		}

		/// <summary>
		/// Hands control back only when this manager or the material manager has pending work. It
		/// releases the mutex and enables the worker. When nothing is pending, the caller keeps the
		/// lock and the worker stays paused.
		/// </summary>
		public void CommitTransaction()
		{
			if (materialManager.NeedUpdate() || NeedUpdate())
			{
				asyncProcessing = true;
				if (dataMutexLocked)
				{
					dataMutexLocked = false;
					dataMutex.ReleaseMutex();
				}

				// Starts the worker on the first commit with work after Init. Afterwards the
				// running worker notices new work by polling asyncProcessing.
				if (asyncThread != null && asyncThread.IsAlive == false)
				{
					asyncThread.Start();
				}
			}
		}

		/// <summary>
		/// Polls every 10 ms while idle and every 2 ms while work is pending. Each turn with work
		/// holds the mutex, updates materials and merges for a 100 ms slice. When a slice finishes
		/// all affected materials, it clears asyncProcessing and syncs the live document once.
		/// Otherwise the next turn continues.
		/// </summary>
		protected void WorkerProcedure()
		{
			bool syncNeeded = false;

			while (asyncEnabled)
			{
				if (asyncProcessing)
				{
					dataMutex.WaitOne();

					// Clear may have disabled the worker while it was blocked on WaitOne.
					if (asyncEnabled)
					{
						if (materialManager.NeedUpdate())
						{
							materialManager.UpdateMaterials();
						}
						isMergerActive = true;
						if (MergeGeometries(100))
						{
							syncNeeded = true;
							asyncProcessing = false;
						}
						isMergerActive = false;
					}

					if (syncNeeded && asyncEnabled)
					{
						syncNeeded = false;
						liveDocument.Sync();
					}

					// The release happens on the worker, the same thread that called WaitOne, as
					// Mutex ownership requires.
					dataMutex.ReleaseMutex();
				}

				if (!asyncEnabled)
				{
					break;
				}
				Thread.Sleep(asyncProcessing ? 2 : 10);
			}
		}

		/// <summary>
		/// Returns true when nothing remains pending or when an edit has taken over. Time is read
		/// as Stopwatch ticks divided by TimeSpan.TicksPerMillisecond, so the budget is measured in
		/// those units. For example, maxProcessingTimeMs = 100 sets the deadline at now + 100.
		/// uint.MaxValue disables the deadline check.
		/// </summary>
		protected bool MergeGeometries(uint maxProcessingTimeMs = uint.MaxValue)
		{
			if (affectedMaterials.Count == 0 || !asyncProcessing)
			{
				return true;
			}

			double timestampNow = Stopwatch.GetTimestamp() / TimeSpan.TicksPerMillisecond;
			double endTimestamp = timestampNow + maxProcessingTimeMs;
			bool running = true;
			HashSet<ulong> processedMaterials = new HashSet<ulong>();
			try
			{
				// Materials are merged in parallel. Each is recorded as processed before its work
				// starts, so a material that has begun counts as done. After the deadline clears
				// running, later iterations return at once and their materials stay pending.
				Parallel.ForEach(affectedMaterials, (materialID) =>
				{
					if (!(running && asyncProcessing))
						return;

					lock (processedMaterials)
					{
						processedMaterials.Add(materialID);
					}

					LorderoMaterial material = materialManager.GetMaterial(materialID);
					// When GetMaterial returns a material with a different id, nothing is merged
					// for this id, yet it still counts as processed.
					if (materialID != material.materialID)
						return;

					int numberOfVertices = 0;
					int numberOfIndices = 0;
					int numberOfUVSets = 1;

					var lorderoGeometries = materialIdToLorderoGeometry[materialID];
					// First builds any pending sub-geometries. It then sums vertex and index
					// counts with Interlocked and takes the largest UV-set count under a lock,
					// starting from 1.
					Parallel.ForEach(lorderoGeometries, (geometry) =>
					{
						if (geometry.subGeometries != null)
						{
							MergeSubGeometries(geometry, material);
						}

						Interlocked.Add(ref numberOfVertices, geometry.GetNumberOfVertices());
						Interlocked.Add(ref numberOfIndices, geometry.GetNumberOfIndices());

						lock (lorderoGeometries)
						{
							if (geometry.numberOfUVSets > numberOfUVSets)
							{
								numberOfUVSets = geometry.numberOfUVSets;
							}
						}
					});

					var liveSurface = material == null ? null : material.liveSurface;
					if (liveSurface != null)
					{

						// A material with no vertices left, for example after its entities were
						// removed, has its surface geometry cleared.
						if (numberOfVertices == 0)
						{
							liveSurface.ClearGeometry();
						}
						else
						{
							var mergedGeometry = new LiveSyncGeometry((ulong)numberOfVertices, (ulong)numberOfIndices, (ulong)numberOfUVSets);
							// The offsets advance as each geometry is appended in the set's
							// enumeration order.
							ulong vertexOffset = 0;
							ulong indexOffset = 0;
							
							foreach (var geometry in lorderoGeometries)
							{
								// Stops appending as soon as an edit call clears asyncProcessing.
								if (!asyncProcessing)
									break;

								bool hasReflection = false;
								if (geometry.parentEntity.hasReflection)
								{
									hasReflection = true;
								}
								var liveGeometry = geometry.GetLiveGeometry();
								mergedGeometry.Merge(liveGeometry, ref vertexOffset, ref indexOffset, null, false, hasReflection);
								// Double-sided geometry is appended a second time with the flag
								// argument set to true.
								if (geometry.isDoubleSided)
								{
									mergedGeometry.Merge(liveGeometry, ref vertexOffset, ref indexOffset, null, true, hasReflection);
								}
							}
							liveSurface.SetGeometry(mergedGeometry);

						}
						// The deadline is checked after each material, so a slice can overrun by
						// the time one material takes.
						if (maxProcessingTimeMs != uint.MaxValue && (Stopwatch.GetTimestamp() / TimeSpan.TicksPerMillisecond) >= endTimestamp)
						{
							running = false;
						}
					}
				});
			}
			catch (System.Exception)
			{
			}

			// When an edit has taken over, the processed set is discarded. Every material,
			// including those just merged, stays pending for the next run.
			if (!(asyncProcessing))
				return true;

			foreach (var materialID in processedMaterials)
			{
				affectedMaterials.Remove(materialID);
			}
			// Returns true only when every affected material was handled in this slice.
			return (affectedMaterials.Count == 0);
		}

		/// <summary>
		/// Works in two passes. The first builds each sub-geometry and sums counts to size the
		/// target, and the second copies them in at running offsets. For example, subs with 4 and 6
		/// vertices give Resize(10, …), and the second starts at vertex offset 4. Setting the list
		/// to null marks the geometry as built.
		/// </summary>
		protected void MergeSubGeometries(LorderoGeometry geometry, LorderoMaterial lorderoMaterial)
		{
			int numberOfVertices = 0;
			int numberOfIndices = 0;
			int vertexOffset;
			int indexOffset;

			foreach (var cadGeometry in geometry.subGeometries)
			{
				cadGeometry.Build(lorderoMaterial);
				numberOfVertices += cadGeometry.GetVerticesCount();
				numberOfIndices += cadGeometry.GetIndicesCount();
			}
			geometry.Resize(numberOfVertices, numberOfIndices, 1);

			vertexOffset = 0;
			indexOffset = 0;
			foreach (var cadGeometry in geometry.subGeometries)
			{
				cadGeometry.Merge(geometry, lorderoMaterial, ref vertexOffset, ref indexOffset);
			}
			geometry.subGeometries = null;
		}

		/// <summary>
		/// Loads one object and recurses into block definitions. Non-entities, invisible entities
		/// and unsupported types are skipped. Block references become parent entities whose
		/// children are the block's contents. Other entities are drawn into the current transform
		/// stack.
		/// </summary>
		protected void LoadObject(DBObject dbObject, LorderoEntity parent = null)
		{
			Entity entity = dbObject as Entity;
			if (entity == null)
			{
				return;
			}

			if (!entity.Visible)
			{
				return;
			}

			if (!LiveDocument.IsSupportedEntity(dbObject))
			{
				return;
			}

			materialManager.SetCurrentDataBase(entity.Database);
			LorderoEntity lorderoEntity;


			LayerTableRecord layer = dbTransaction.GetObject(entity.LayerId, OpenMode.ForRead) as LayerTableRecord;

			BlockReference blockReference = dbObject as BlockReference;
			if (blockReference != null)
			{
				if ((layer != null) && layer.IsFrozen)
					return;

				lorderoEntity = CreateLorderoEntity(entity, layer, parent);

				BlockTableRecord blockTable = dbTransaction.GetObject(blockReference.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord;
				Matrix3d blockTransform = blockReference.BlockTransform;
				// Only top-level blocks get the UCS. Nested blocks inherit it through the parent
				// transform already pushed. The product applies the block transform first, then
				// the UCS.
				if (ucsEnabled && parent == null)
				{
					blockTransform = ucsTransform * blockTransform;
				}
				((LiveWorldGeometry)worldDraw.Geometry).PushModelTransform(blockTransform);
				((LiveViewportGeometry)viewDraw.Geometry).PushModelTransform(blockTransform);

				foreach (ObjectId blockEntityId in blockTable)
				{
					var dbBlockObject = dbTransaction.GetObject(blockEntityId, OpenMode.ForRead);
					LoadObject(dbBlockObject, lorderoEntity);
				}

				((LiveWorldGeometry)worldDraw.Geometry).PopModelTransform();
				((LiveViewportGeometry)viewDraw.Geometry).PopModelTransform();

				// A block whose contents were all skipped leaves no entity behind. Entities that
				// drew nothing still count as children.
				if (lorderoEntity.children.Count == 0)
				{
					DeleteLorderoEntity(lorderoEntity);
				}
			}
			else
			{
				// Entities on layer "0" inside a block follow the parent's layer visibility
				// instead of their own layer.
				if (layer.Name == "0" && parent != null)
				{
					if (!parent.layerIsVisible)
						return;
				}
				else
				if (layer.IsHidden || layer.IsFrozen || layer.IsOff)
					return;

				bool doUCS = ucsEnabled && parent == null;
				if (doUCS)
				{
					((LiveWorldGeometry)worldDraw.Geometry).PushModelTransform(ucsTransform);
					((LiveViewportGeometry)viewDraw.Geometry).PushModelTransform(ucsTransform);
				}

				lorderoEntity = CreateLorderoEntity(entity, layer, parent);
				// The world transform is taken from the world draw context, which already includes
				// every pushed block and UCS transform.
				lorderoEntity.SetWorldTransform(((LiveWorldGeometry)worldDraw.Geometry).ModelToWorldTransform, ScaleFactor);

				// The draw callbacks attach their geometry to this entity. It stays set after the
				// draw returns.
				currentLorderoEntity = lorderoEntity;
				try
				{
					// When WorldDraw returns false, the entity is drawn again through
					// ViewportDraw. Exceptions from drawing are swallowed, and geometry added
					// before the exception stays.
					if (!entity.WorldDraw(worldDraw))
					{
						entity.ViewportDraw(viewDraw);
					}
				}
				catch (System.Exception)
				{
				}

				if (doUCS)
				{
					((LiveWorldGeometry)worldDraw.Geometry).PopModelTransform();
					((LiveViewportGeometry)viewDraw.Geometry).PopModelTransform();
				}
			}
		}

		/// <summary>
		/// Builds the entity record from extents, an empty box if they cannot be read. The mapper
		/// is the entity's own, or else a box projection displaced to the extents minimum. Material
		/// ids are ObjectId hash codes cast to ulong, the same form SelectMaterial and the material
		/// manager compare. The bounding box swaps CAD Y and Z.
		/// </summary>
		protected LorderoEntity CreateLorderoEntity(Entity entity, LayerTableRecord layer, LorderoEntity parent)
		{
			ObjectId objectId = entity.ObjectId;
			int hashcode = objectId.GetHashCode();

			Extents3d extents;
			try
			{
				extents = entity.GeometricExtents;
			}
			catch (System.Exception)
			{
				extents = new Extents3d();
			}

			LorderoMapper lorderoMapper = null;
			try
			{
				if (entity.MaterialMapper != null)
				{
					lorderoMapper = new LorderoMapper(entity.MaterialMapper);
				}
				else
				{
					lorderoMapper = new LorderoMapper();
					lorderoMapper.AutoTransform = AutoTransform.None;
					lorderoMapper.Projection = Projection.Box;
					lorderoMapper.Transform = Matrix3d.Displacement(new Vector3d(extents.MinPoint.X, extents.MinPoint.Y, extents.MinPoint.Z));
				}

			}
			catch (System.Exception)
			{
				lorderoMapper = null;
			}

			LorderoEntity lorderoEntity = new LorderoEntity()
			{
				objectID = entity.ObjectId,
				parent = parent,
				materialID = (ulong)(entity.MaterialId.GetHashCode()),
				isBlock = (entity is BlockReference),
				materialMapper = lorderoMapper,
				entityColor = entity.EntityColor,
				boxMin = new Vector3((float)extents.MinPoint.X * ScaleFactor, (float)extents.MinPoint.Z * ScaleFactor, (float)extents.MinPoint.Y * ScaleFactor),
				boxMax = new Vector3((float)extents.MaxPoint.X * ScaleFactor, (float)extents.MaxPoint.Z * ScaleFactor, (float)extents.MaxPoint.Y * ScaleFactor),
			};
			// Roots are keyed by ObjectId hash code. Children are reachable only through their
			// parent's children list.
			if (parent == null)
			{
				rootEntities.Add(hashcode, lorderoEntity);
			}
			else
			{
				parent.children.Add(lorderoEntity);
			}

			if (layer != null)
			{
				lorderoEntity.layerID = layer.ObjectId;
				lorderoEntity.layerMaterialID = (ulong)(layer.MaterialId.GetHashCode());
				lorderoEntity.layerColor = layer.EntityColor;
				lorderoEntity.layerName = layer.Name;
				lorderoEntity.layerIsVisible = !layer.IsHidden && !layer.IsOff && !layer.IsFrozen;
			}

			lorderoEntities.Add(lorderoEntity);

			return lorderoEntity;
		}

		/// <summary>
		/// Deletes children first, then drops each geometry from its material set and marks that
		/// material for rebuilding. Only roots are removed from rootEntities. VertexCount is not
		/// lowered.
		/// </summary>
		protected void DeleteLorderoEntity(LorderoEntity lorderoEntity)
		{
			if (lorderoEntity == null)
				return;

			foreach (var child in lorderoEntity.children)
			{
				DeleteLorderoEntity(child);
			}

			foreach (var geometry in lorderoEntity.geometries)
			{
				ulong materialID = geometry.Key;
				if (materialID != ulong.MaxValue)
				{
					// The ulong.MaxValue key is skipped and is never looked up in
					// materialIdToLorderoGeometry. Every other material of a removed geometry is
					// marked so its merged mesh is rebuilt.
					materialIdToLorderoGeometry[materialID].Remove(geometry.Value);
					affectedMaterials.Add(materialID);
				}
			}

			lorderoEntities.Remove(lorderoEntity);

			if (lorderoEntity.parent == null)
			{
				rootEntities.Remove(lorderoEntity.objectID.GetHashCode());
			}
		}

		/*
		 *	CAD Draw
		 * */
		protected LorderoGeometry AddCADGeometry(ICADGeometry cadGeometry, ulong materialID)
		{
			LorderoGeometry geometry = null;
			// Without an entity being drawn, the sub-geometry is dropped and null is returned.
			if (currentLorderoEntity == null)
				return geometry;

			try
			{
				// Inside an xref, the id is mapped through the material manager first, so grouping
				// uses the resolved id.
				if (materialManager.InXref())
				{
					materialID = materialManager.ResolveXrefMaterial(materialID);
				}

				// Draw calls for one entity that use the same material go into one LorderoGeometry.
				// Each call is stored as a sub-geometry until the next merge.
				currentLorderoEntity.materials.Add(materialID);
				if (!currentLorderoEntity.geometries.TryGetValue(materialID, out geometry))
				{
					LorderoMaterial lorderoMaterial = materialManager.GetMaterial(materialID);
					// A new group starts empty with one UV set and takes its double-sidedness from
					// the material at creation. It is registered both on the entity and in the
					// per-material set, so merging and deletion can find it.
					geometry = new LorderoGeometry(0, 0, 1)
					{
						materialID = materialID,
						lorderoMaterial = lorderoMaterial,
						isDoubleSided = lorderoMaterial.IsDoubleSided,
						parentEntity = currentLorderoEntity,
					};

					currentLorderoEntity.geometries[materialID] = geometry;
					HashSet<LorderoGeometry> materialGeometries = null;
					if (!materialIdToLorderoGeometry.TryGetValue(materialID, out materialGeometries))
					{
						materialGeometries = new HashSet<LorderoGeometry>();
						materialIdToLorderoGeometry.Add(materialID, materialGeometries);
					}
					materialGeometries.Add(geometry);
				}

				if (geometry.subGeometries == null)
				{
					geometry.subGeometries = new List<ICADGeometry>();
				}
				geometry.subGeometries.Add(cadGeometry);
				// Marks the material so the next merge rebuilds its mesh.
				affectedMaterials.Add(materialID);

				VertexCount += (ulong)cadGeometry.GetVerticesCount();
			}
			catch (System.Exception)
			{
				throw;
			}

			return geometry;
		}

		protected void SetupCADGeometry(ICADGeometry cadGeometry, CommonDraw parentDraw, int numberOfPoints, FaceData faceData, VertexData vertexData)
		{
			// Applies the traits mapper when one exists. Normals and UVs are applied only when
			// there is exactly one per point and are otherwise ignored.
			LorderoMapper lorderoMapper = ((LiveSubEntityTraits)parentDraw.SubEntityTraits).GetLorderoMapper();
			if (lorderoMapper != null)
			{
				cadGeometry.SetTraitsMapper(lorderoMapper);
			}

			if (vertexData != null)
			{
				cadGeometry.SetWinding(vertexData.OrientationFlag);
				var normals = vertexData.GetNormalVectors();
				if (normals != null && normals.Length == numberOfPoints)
				{
					cadGeometry.SetNormals(normals);
				}
				var coords = vertexData.get_MappingCoords(MapChannel.AllChannels);
				if (coords != null && coords.Length == numberOfPoints)
				{
					cadGeometry.SetUVs(coords);
				}
			}
		}

		/// <summary>
		/// Resolves the effective material id. Zero or "global" falls back to the entity, then
		/// ByBlock walks up the parent chain and ByLayer uses the layer. Layer 0 resolves from the
		/// root entity. A built-in result becomes a colour material or the default material. An
		/// unknown id always resolves to the default material.
		/// </summary>
		protected ulong SelectMaterial(ulong traitsMaterialID, EntityColor traitsColor)
		{
			ulong materialID = traitsMaterialID;
			EntityColor entityColor = traitsColor;

			if (currentLorderoEntity != null)
			{
				// Zero means the traits carry no material, so the entity's material is used.
				if (materialID == 0)
				{
					materialID = currentLorderoEntity.materialID;
				}
				// A colour with no method inherits the entity's colour.
				if (entityColor.ColorMethod == ColorMethod.None || entityColor.ColorMethod == default(ColorMethod))
				{
					entityColor = currentLorderoEntity.entityColor;
				}

				if (materialManager.IsGlobal(materialID))
				{
					materialID = currentLorderoEntity.materialID;
				}
				if (materialManager.IsByBlock(materialID))
				{
					if (entityColor.ColorMethod == ColorMethod.None || entityColor.ColorMethod == default(ColorMethod))
					{
						entityColor = new EntityColor(ColorMethod.ByBlock);
					}

					// Walks up the parents. A parent with a plain material supplies it, and a
					// ByLayer parent supplies its layer material. If every ancestor is ByBlock up
					// to the root, the default material is used. An entity with no parent keeps
					// the ByBlock id.
					LorderoEntity parent = currentLorderoEntity.parent;
					while (parent != null)
					{
						materialID = parent.materialID;
						if (materialManager.IsByLayer(materialID))
						{
							materialID = parent.layerMaterialID;
							break;
						}
						if (!materialManager.IsByBlock(materialID))
							break;
						parent = parent.parent;
						if (parent == null)
						{
							materialID = MaterialManager.MATERIAL_DEFAULT_UID;
							break;
						}
					}
				}
				else
				if (materialManager.IsByLayer(materialID))
				{
					// Entities on layer "0" take the layer material of their root entity.
					if (currentLorderoEntity.layerName == "0")
					{
						materialID = currentLorderoEntity.GetRootEntity().layerMaterialID;
					}
					else
					{
						materialID = currentLorderoEntity.layerMaterialID;
					}

					if (entityColor.ColorMethod == ColorMethod.None || entityColor.ColorMethod == default(ColorMethod))
					{
						entityColor = new EntityColor(ColorMethod.ByLayer, (byte)0);
					}
				}

				// A global id still left after resolution becomes the default material.
				if (materialManager.IsGlobal(materialID))
				{
					materialID = MaterialManager.MATERIAL_DEFAULT_UID;
				}
			}

			// With useColorAsMaterial, a built-in result becomes a colour material only when
			// SelectColor succeeds. Otherwise the id goes on to the HasMaterial check.
			if (materialManager.IsBuiltIn(materialID))
			{
				if (useColorAsMaterial)
				{
					int rgbColor;
					string name = null;
					if (SelectColor(entityColor, out rgbColor, ref name, currentLorderoEntity))
					{
						materialID = materialManager.SelectColorMaterial(rgbColor, name);
					}
				}
				else
				{
					materialID = MaterialManager.MATERIAL_DEFAULT_UID;
				}
			}
			if (!materialManager.HasMaterial(materialID))
			{
				materialID = MaterialManager.MATERIAL_DEFAULT_UID;
			}
			return materialID;
		}

		/// <summary>
		/// Maps a colour to RGB and to a name of the form "layer (colour)". ByLayer recurses with
		/// the layer colour, but only the layer name is kept as the name. ByBlock starts from
		/// 0xffffff and then takes the parent's colour and name. Methods not listed return false.
		/// Example: ByColor with low 24 bits 0x336699 on layer Walls gives "Walls (#336699)".
		/// </summary>
		public bool SelectColor(EntityColor entityColor, out int rgbColor, ref string name, LorderoEntity currentEntity)
		{
			string layerColorName = "";
			LorderoEntity rootEntity = null;
			switch (entityColor.ColorMethod)
			{
				case ColorMethod.ByLayer:
					rootEntity = currentEntity.layerName == "0" ? currentEntity.GetRootEntity() : currentEntity;
					name = rootEntity.layerName;
					return SelectColor(rootEntity.layerColor, out rgbColor, ref layerColorName, currentEntity);
				case ColorMethod.ByBlock:
					rgbColor = 0xffffff;
					name = string.Format("{0} (White)", currentEntity.layerName);
					if (currentEntity != null && currentEntity.parent != null)
					{
						SelectColor(currentEntity.parent.entityColor, out rgbColor, ref name, currentEntity.parent);
					}
					return true;

				case ColorMethod.Foreground:
					rgbColor = 0xffffff;
					name = string.Format("{0} (Foreground)", currentEntity.layerName);
					return true;

				case ColorMethod.ByAci:
					// Foreground ACI colours map to 0xffffff, and all others go through the ACI
					// lookup table.
					rgbColor = entityColor.IsForeground ? 0xffffff : (int)EntityColor.LookUpRgb((byte)entityColor.ColorIndex);
					name = string.Format("{0} ({1})", currentEntity.layerName, MaterialManager.AciColorToString(entityColor.ColorIndex));
					return true;

				case ColorMethod.ByColor:
					rgbColor = entityColor.TrueColor;
					name = string.Format("{0} (#{1:X6})", currentEntity.layerName, rgbColor & 0xffffff);
					return true;

				default:
					rgbColor = 0xAAAAAA;
					break;
			}
			return false;
		}

		/// <summary>
		/// Always returns true. A draw with no current entity adds nothing.
		/// </summary>
		public bool DrawMesh(CommonDraw parentDraw, int rows, int columns, Point3dCollection points, EdgeData edgeData, FaceData faceData, VertexData vertexData)
		{
			if (currentLorderoEntity == null)
			{
				return true;
			}

			SubEntityTraits traits = parentDraw.SubEntityTraits;
			ulong materialID = SelectMaterial((ulong)traits.Material.GetHashCode(), traits.TrueColor);

			Matrix3d transform = parentDraw.RawGeometry.ModelToWorldTransform;
			ICADGeometry cadGeometry = new CADMeshGeometry(currentLorderoEntity, ScaleFactor, transform, rows, columns, points);
			SetupCADGeometry(cadGeometry, parentDraw, points.Count, faceData, vertexData);
			AddCADGeometry(cadGeometry, materialID);
			return true;
		}

		public bool DrawShell(CommonDraw parentDraw, Point3dCollection points, IntegerCollection faces, EdgeData edgeData, FaceData faceData, VertexData vertexData)
		{
			if (currentLorderoEntity == null)
			{
				return true;
			}

			SubEntityTraits traits = parentDraw.SubEntityTraits;
			ulong materialID = SelectMaterial((ulong)traits.Material.GetHashCode(), traits.TrueColor);

			ObjectId[] materials = faceData == null ? null : faceData.GetMaterials();
			// Shells with per-face materials are split into one shell per face so each face can
			// use its own material.
			if (materials != null && materials.Length > 0)
			{
				ExplodeShell(parentDraw, points, faces, edgeData, faceData, vertexData);
				return true;
			}

			Matrix3d transform = parentDraw.RawGeometry.ModelToWorldTransform;
			ICADGeometry cadGeometry = new CADShellGeometry(currentLorderoEntity, ScaleFactor, transform, points, faces);
			SetupCADGeometry(cadGeometry, parentDraw, points.Count, faceData, vertexData);
			AddCADGeometry(cadGeometry, materialID);
			return true;
		}

		/// <summary>
		/// Walks the face list, where each face is a count followed by point indices. Each visible
		/// face with a positive count becomes a standalone shell with local indices. For example,
		/// [3, 5, 6, 7] copies points 5, 6 and 7 and builds indices [3, 0, 1, 2]. Per-face arrays
		/// are indexed by face ordinal.
		/// </summary>
		protected void ExplodeShell(CommonDraw parentDraw, Point3dCollection points, IntegerCollection faces, EdgeData edgeData, FaceData faceData, VertexData vertexData)
		{
			Mapper[] mappers = faceData.GetMappers();
			ObjectId[] materials = faceData.GetMaterials();
			EntityColor[] colors = faceData.GetTrueColors();
			byte[] visibility = faceData.GetVisibility();
			Vector3d[] normals = null;
			Point3d[] coords = null;
			if (vertexData != null)
			{
				normals = vertexData.GetNormalVectors();
				coords = vertexData.get_MappingCoords(MapChannel.AllChannels);
			}
			Matrix3d transform = parentDraw.RawGeometry.ModelToWorldTransform;

			int numElements = faces.Count;
			int faceElementIndex = 0;
			int materialIndex = 0;
			while (faceElementIndex < numElements)
			{
				int faceVertexCount = faces[faceElementIndex];
				faceElementIndex++;
				bool isVisible = (visibility == null) || (visibility[materialIndex] != 0);
				if (faceVertexCount > 0 && isVisible)
				{
					int[] pointIndices = new int[faceVertexCount + 1];
					Point3d[] facePoints = new Point3d[faceVertexCount];
					// Per-vertex normals and UVs are copied only when they hold one entry per
					// shell point.
					Vector3d[] faceNormals = (normals != null && normals.Length == points.Count) ? (new Vector3d[faceVertexCount]) : null;
					Point3d[] vertexCoords = (coords != null && coords.Length == points.Count) ? (new Point3d[faceVertexCount]) : null;
					pointIndices[0] = faceVertexCount;
					for (int vertexIndex = 0; vertexIndex < faceVertexCount; vertexIndex++)
					{
						int index = faces[faceElementIndex + vertexIndex];
						facePoints[vertexIndex] = points[index];
						pointIndices[vertexIndex + 1] = vertexIndex;
						if (faceNormals != null)
						{
							faceNormals[vertexIndex] = normals[index];
						}
						if (vertexCoords != null)
						{
							vertexCoords[vertexIndex] = coords[index];
						}
					}

					EntityColor currentColor = (colors != null) ? colors[materialIndex] : parentDraw.SubEntityTraits.TrueColor;
					ulong materialID = SelectMaterial((ulong)materials[materialIndex].GetHashCode(), currentColor);
					ICADGeometry cadGeometry = new CADShellGeometry(currentLorderoEntity, ScaleFactor, transform, new Point3dCollection(facePoints), new IntegerCollection(pointIndices));


					if (mappers != null)
					{
						cadGeometry.SetTraitsMapper(new LorderoMapper(mappers[materialIndex]));
					}
					if (vertexData != null)
					{
						cadGeometry.SetWinding(vertexData.OrientationFlag);
					}
					if (faceNormals != null)
					{
						cadGeometry.SetNormals(faceNormals);
					}
					if (vertexCoords != null)
					{
						cadGeometry.SetUVs(vertexCoords);
					}
					AddCADGeometry(cadGeometry, materialID);
				}
				// Math.Abs skips negative-count entries as well, while the face ordinal still
				// advances for them.
				faceElementIndex = faceElementIndex + Math.Abs(faceVertexCount);
				materialIndex++;
			}
		}

		protected void LogDrawData(CommonDraw parentDraw, string method, string stats, ulong materialID, FaceData faceData, VertexData vertexData)
		{
			LorderoMaterial lorderoMaterial = materialManager.GetMaterial(materialID);
			LorderoMapper lorderoMapper = ((LiveSubEntityTraits)parentDraw.SubEntityTraits).GetLorderoMapper();
			string drawType = parentDraw is LiveWorldDraw ? "WorldDraw::" : "ViewportDraw::";
			string row = string.Format("       {0}{1}", drawType, method);
			if (faceData != null)
			{
				var colors = faceData.GetColors();
				var layers = faceData.GetLayers();
				var mappers = faceData.GetMappers();
				var materials = faceData.GetMaterials();
				var normals = faceData.GetNormalVectors();
				var selmarkers = faceData.GetSelectionMarkers();
				var transparency = faceData.GetTransparency();
				var trueColors = faceData.GetTrueColors();
				var visibility = faceData.GetVisibility();
			}

			if (vertexData != null)
			{
				var normals = vertexData.GetNormalVectors();
				var trueColors = vertexData.GetTrueColors();
				var textureCoords = vertexData.get_MappingCoords(MapChannel.AllChannels);
			}
		}
	}
}
