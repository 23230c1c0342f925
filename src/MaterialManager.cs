/*
 * Mirrors a drawing's materials into LiveSync surfaces, keyed by ulong ids taken from the hash
 * codes of material ObjectIds, with color materials given ids that carry MATERIAL_COLOR_FLAG. Init
 * clears all state, records the document's built-in material ids, gathers texture folders from the
 * drawing folder, the registry and the support path, then loads every non-built-in material into
 * materialLibrary. Loading, updating or creating a material only marks its id in
 * affectedMaterials; UpdateMaterials later pushes those entries to the live document and empties
 * the set. For external references, SetCurrentDataBase maps each xref material id onto the
 * document material of the same name. Unknown ids resolve to the shared default material.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using System.Text;
using Microsoft.Win32;
using System.Linq;
using LiveSyncNET;

namespace LiveSyncForAutoCAD
{
	public class MaterialManager
	{
		/// <summary>
		/// Init must run before loading or lookups, since pDatabase and liveDocument stay null
		/// until then.
		/// </summary>
		public MaterialManager()
		{
			// Setup our built in default material
			defaultMaterial.materialID = MATERIAL_DEFAULT_UID;
			// defaultMaterial never enters materialLibrary, so name lookups and
			// CreateUniqueMaterialName never see it.
			defaultMaterial.Name = "Default material";
			defaultMaterial.Category = "Generic";
			defaultMaterial.IsDoubleSided = true;

            ScaleFactor = 1;
        }

		/// <summary>
		/// The finalizer only drops references and empties collections through Clear; it never
		/// calls into the live document.
		/// </summary>
		~MaterialManager()
		{
			Clear();
		}

		/// <summary>
		/// Returns to the state before Init by emptying every library, folder list and xref set.
		/// The scalar ids, uniqueMaterialID and useColorAsMaterial keep their values.
		/// </summary>
		public void Clear()
		{
			liveDocument = null;
			document = null;
			pDatabase = null;
			pCurrentDB = null;
			// The surface is only forgotten, not deleted, so MaterialUpdateBlock creates a new one
			// for the default material the next time it is affected.
			defaultMaterial.liveSurface = null;

			affectedMaterials.Clear();
			materialLibrary.Clear();
			textureFolders.Clear();
			additionalTextureFolders.Clear();

			xRefMaterialDictionary.Clear();
			xRefByBlockId.Clear();
			xRefByLayerId.Clear();
			xRefGlobalId.Clear();
			xRefGeneralChipId.Clear();
		}

		/// <summary>
		/// Starts from a clean state for one drawing: takes its built-in material ids, gathers the
		/// texture folders and loads every material of the drawing but the built-in ones.
		/// </summary>
		public void Init(Document doc, LiveSyncDocument liveDoc, bool colorAsMaterial = true)
		{
			// Clearing first keeps materials of a previous drawing and its xrefs out of the
			// library and the xref maps.
			Clear();

			document = doc;
			pDatabase = doc.Database;
			pCurrentDB = pDatabase;
			liveDocument = liveDoc;
			// In SelectColorMaterial this decides whether named colors become materials shared by
			// name.
			useColorAsMaterial = colorAsMaterial;

			// Ids are hash codes of the ObjectIds, as everywhere in this class.
			byLayerId = (ulong)pDatabase.ByLayerMaterial.GetHashCode();
			byBlockId = (ulong)pDatabase.ByBlockMaterial.GetHashCode();
			globalId = (ulong)pDatabase.GlobalMaterial.GetHashCode();

			// The drawing's own folder is added first, so FindTextureInTextureFolders checks it
			// before any library folder.
			AddDocumentPath(doc);
			CollectTexturesFolders();

			// The transaction is only read through; nothing is committed.
			using (Transaction transaction = pDatabase.TransactionManager.StartOpenCloseTransaction())
			{
				DBDictionary materials = transaction.GetObject(pDatabase.MaterialDictionaryId, OpenMode.ForRead) as DBDictionary;
				foreach (DBDictionaryEntry entry in materials)
				{
					// Global, ByLayer and ByBlock entries are skipped, so they never get a library
					// entry or a surface of their own.
					if (!IsBuiltIn((ulong)entry.Value.GetHashCode()))
					{
						// An entry that is not a Material comes back as null, and LoadMaterial
						// returns false for it.
						LoadMaterial(transaction.GetObject(entry.Value, OpenMode.ForRead) as Material);
					}
				}
			}

			// Clear dropped the default material's surface; geometry that falls back to material 0
			// needs it sent again.
			affectedMaterials.Add(MATERIAL_DEFAULT_UID);
		}

		/// <summary>
		/// Every id is read through the document database's transaction manager, whatever database
		/// is current; each loaded material is marked affected.
		/// </summary>
		public void LoadMaterials(ICollection<ObjectId> materialIds)
		{
			using (Transaction transaction = pDatabase.TransactionManager.StartOpenCloseTransaction())
			{
				foreach (ObjectId materialId in materialIds)
				{
					LoadMaterial(transaction.GetObject(materialId, OpenMode.ForRead) as Material);
				}
			}
		}

		/// <summary>
		/// Remembers the database whose entities are being loaded. For an external reference, its
		/// built-in ids join the xRef sets and its materials map onto the document's material of the
		/// same name.
		/// </summary>
		public void SetCurrentDataBase(Database db)
		{
			// The same database as before means the xref sets and the name map are already filled
			// for it.
			if (db == pCurrentDB)
				return;

			pCurrentDB = db;
			// Null or the document itself only updates pCurrentDB; the document's built-in ids
			// came from Init.
			if (db == null || db == pDatabase)
				return;

			// Each xref database adds its own built-in ids, so IsByLayer, IsByBlock and IsGlobal
			// recognise them for every xref seen since the last Clear.
			xRefByLayerId.Add((ulong)db.ByLayerMaterial.GetHashCode());
			xRefByBlockId.Add((ulong)db.ByBlockMaterial.GetHashCode());
			xRefGlobalId.Add((ulong)db.GlobalMaterial.GetHashCode());

			using (Transaction transaction = db.TransactionManager.StartOpenCloseTransaction())
			{
				DBDictionary materials = transaction.GetObject(db.MaterialDictionaryId, OpenMode.ForRead) as DBDictionary;
				foreach (DBDictionaryEntry entry in materials)
				{
					// Matched by exact name against the document's library; an xref material whose
					// name is not loaded there gets defaultMaterial back and stays unmapped, so
					// GetMaterial falls back to the default for it.
					LorderoMaterial lorderoMaterial = GetMaterial(entry.Key);
					if (lorderoMaterial != defaultMaterial)
					{
						// Keyed by the xref entry's id hash and valued with the document
						// material's id; a later entry with the same hash overwrites it.
						xRefMaterialDictionary[(ulong)entry.Value.GetHashCode()] = lorderoMaterial.materialID;
					}
				}
			}
		}

		/// <summary>
		/// Round-trips the name through the chosen encoder, whose empty replacement fallback drops
		/// characters it cannot encode, then keeps only whitespace, letters, digits, dots and
		/// hyphens. Slashes and colons go too, so the result is a flat name. Example: with
		/// useUnicode false, "wood_ø 2.png" loses the ø in encoding and the underscore in
		/// filtering, giving "wood 2.png".
		/// </summary>
		public static string CleanPath(string name, bool useUnicode = true)
		{
            string cleanText = "";
            if (useUnicode)
            {
                byte[] utf16Bytes = Utf16Encoder.GetBytes(name);
                cleanText = Utf16Encoder.GetString(utf16Bytes);
            }
            else 
            { 
				byte[] usASCIIBytes = usAsciiEncoder.GetBytes(name);
                cleanText = usAsciiEncoder.GetString(usASCIIBytes);
            }

            cleanText = new string(cleanText.Where(c => char.IsWhiteSpace(c) || char.IsLetterOrDigit(c) || c == '.' || c == '-').ToArray());
			
			return cleanText;
		}

		/// <summary>
		/// Uses the same encoding round-trip as CleanPath but keeps punctuation, then escapes XML
		/// special characters. Example: "Glass &amp; Steel &lt;2&gt;" keeps '&amp;' as punctuation
		/// but drops '&lt;' and '&gt;', which are symbols, so it ends as "Glass &amp;amp; Steel 2".
		/// </summary>
		public static string CleanMaterialName(string name, bool useUnicode = true)
		{
            string cleanText = "";
            if (useUnicode)
            {
                // Convert the string to UTF-16 (Unicode) encoding
                byte[] utf16Bytes = Utf16Encoder.GetBytes(name);
                cleanText = Utf16Encoder.GetString(utf16Bytes);
            }
            else 
            { 
				byte[] usASCIIBytes = usAsciiEncoder.GetBytes(name);
                cleanText = usAsciiEncoder.GetString(usASCIIBytes);
            }
            
            // Remove any unwanted characters
            cleanText = new string(cleanText.Where(c => char.IsWhiteSpace(c) || char.IsLetterOrDigit(c) || char.IsPunctuation(c)).ToArray());
			cleanText = System.Security.SecurityElement.Escape(cleanText);

			return cleanText;
		}

        /// <summary>
        /// Names ACI indices 1 to 7; every other index becomes "Color n", e.g. 42 gives "Color 42".
        /// </summary>
        public static string AciColorToString(short aciColor)
		{
			string colorName;
			switch (aciColor) { case 1: colorName = "Red"; break; case 2: colorName = "Yellow"; break; case 3: colorName = "Green"; break; case 4: colorName = "Cyan"; break; case 5: colorName = "Blue"; break;
				case 6: colorName = "Magenta"; break;
				case 7: colorName = "White"; break;
				default: colorName = $"Color {aciColor}"; break; }
			return colorName;
		}

		/// <summary>
		/// True while any material is waiting to be pushed by UpdateMaterials.
		/// </summary>
		public bool NeedUpdate()
		{
			return (affectedMaterials.Count != 0);
		}

		/// <summary>
		/// Without a live document the set is kept as it is and nothing is sent.
		/// </summary>
		public void UpdateMaterials()
		{
			if (affectedMaterials.Count == 0 || liveDocument == null)
				return;

			foreach (ulong materialID in affectedMaterials)
			{
				// Ids with no library entry resolve through GetMaterial, so for them the default
				// material's surface is updated.
				LorderoMaterial lorderoMaterial = GetMaterial(materialID);
				// A failure for one material is swallowed so the rest are still sent; the failed
				// id is still dropped when the set is cleared below.
				try
				{
					MaterialUpdateBlock(lorderoMaterial);
				}
				catch (Exception)
				{

				}
			}

			affectedMaterials.Clear();
		}

		/// <summary>
		/// Matches the document's ByLayer id or that of any xref passed to SetCurrentDataBase.
		/// </summary>
		public bool IsByLayer(ulong materialID)
		{
			return (byLayerId == materialID || xRefByLayerId.Contains(materialID));
		}

		public bool IsByBlock(ulong materialID)
		{
			return (byBlockId == materialID || xRefByBlockId.Contains(materialID));
		}

		public bool IsGlobal(ulong materialID)
		{
			return (globalId == materialID || xRefGlobalId.Contains(materialID));
		}

		public bool IsGeneralChip(ulong materialID)
		{
			return (generalChipId == materialID || xRefGeneralChipId.Contains(materialID));
		}

		/// <summary>
		/// Always true, so the xref lookups in GetMaterial and HasMaterial always run.
		/// </summary>
		public bool InXref()
		{
			return true;
		}

		public bool IsBuiltIn(ulong materialID)
		{
			// The default material counts as built in, so it is always reported as present.
			return (IsGlobal(materialID) || IsByLayer(materialID) || IsByBlock(materialID) || IsGeneralChip(materialID) || materialID == MATERIAL_DEFAULT_UID);
		}

		public ulong GlobalMaterialID()
		{
			return globalId;
		}

		/// <summary>
		/// Tries a direct library entry first, then an xref id mapped to a document material.
		/// Anything else, built-in ids such as ByLayer included, returns the shared
		/// defaultMaterial, so the result is never null and callers compare against it instead.
		/// </summary>
		public LorderoMaterial GetMaterial(ulong materialID)
		{
			LorderoMaterial lorderoMaterial = null;
			if (materialLibrary.TryGetValue(materialID, out lorderoMaterial))
				return lorderoMaterial;

			if (InXref())
			{
				if (xRefMaterialDictionary.ContainsKey(materialID))
				{
					// A mapped id whose target has left the library also falls through to the
					// default.
					if (materialLibrary.TryGetValue(xRefMaterialDictionary[materialID], out lorderoMaterial))
						return lorderoMaterial;
				}
			}

			return defaultMaterial;
		}

		/// <summary>
		/// Built-in and library ids pass through, and mapped xref ids become the document
		/// material's id. Unlike GetMaterial, a mapped id is returned even when its target is no
		/// longer in the library.
		/// </summary>
		public ulong ResolveXrefMaterial(ulong materialID)
		{
			if(IsBuiltIn(materialID) || materialLibrary.ContainsKey(materialID))
				return materialID;

			if(xRefMaterialDictionary.ContainsKey(materialID))
				return xRefMaterialDictionary[materialID];
			
			// An unknown ID resolves to the default material.
			return MATERIAL_DEFAULT_UID;
		}

		/// <summary>
		/// Linear, case-sensitive and culture-sensitive search over the library, returning the
		/// first entry enumerated with that name; no match returns defaultMaterial.
		/// </summary>
		public LorderoMaterial GetMaterial(string materialName)
		{
			foreach (LorderoMaterial lorderoMaterial in materialLibrary.Values)
				if (string.Compare(lorderoMaterial.Name, materialName) == 0)
					return lorderoMaterial;

			return defaultMaterial;
		}

		/// <summary>
		/// A mapped xref id counts as present even when its target has been deleted from the
		/// library.
		/// </summary>
		public bool HasMaterial(ulong materialID)
		{
			if (IsBuiltIn(materialID))
				return true;

			if (materialLibrary.ContainsKey(materialID))
				return true;

			if (InXref() == true)
			{
				if (xRefMaterialDictionary.ContainsKey(materialID))
					return true;
			}

			return false;
		}

		/// <summary>
		/// The id comes from the ObjectId hash, so reloading the same material reuses its entry and
		/// keeps its live surface while ImportMaterial overwrites the fields. Returns false only
		/// for null, since LoadMaterial ignores ImportMaterial's result.
		/// </summary>
		public bool LoadMaterial(Material material)
		{
			if (material == null)
				return false;

			ulong materialID = (ulong)(material.ObjectId.GetHashCode());
			LorderoMaterial lorderoMaterial = null;
			if (materialLibrary.TryGetValue(materialID, out lorderoMaterial) == false)
			{
				// Allocate a new RAM based LorderoMaterial and add it to the index
				lorderoMaterial = new LorderoMaterial();
				materialLibrary.Add(materialID, lorderoMaterial);
			}

			lorderoMaterial.materialID = materialID;
			ImportMaterial(lorderoMaterial, material);

			affectedMaterials.Add(materialID);

			return true;
		}

		/// <summary>
		/// Unknown ids fall back to LoadMaterial, which keys the entry by the material's own
		/// ObjectId hash rather than by materialID.
		/// </summary>
		public bool UpdateMaterial(ulong materialID, Material material)
		{
			LorderoMaterial lorderoMaterial = null;
			if (materialLibrary.TryGetValue(materialID, out lorderoMaterial))
			{
				lorderoMaterial.Reset();
				ImportMaterial(lorderoMaterial, material);

				affectedMaterials.Add(materialID);

				return true;
			}

			// Needs to import it
			return LoadMaterial(material);
		}

		/// <summary>
		/// Returns false when the id has no library entry, as for built-in ids and xref ids, which
		/// are only mapped.
		/// </summary>
		public bool DeleteMaterial(ulong materialID)
		{
			LorderoMaterial lorderoMaterial = null;
			if (materialLibrary.TryGetValue(materialID, out lorderoMaterial))
			{
				MaterialDeleteAssets(lorderoMaterial);
				MaterialDeleteBlock(lorderoMaterial);
				materialLibrary.Remove(materialID);
				return true;
			}
			return false;
		}

		/// <summary>
		/// Without a usable name, or with useColorAsMaterial off, the id is the flag plus the
		/// 24-bit color, so one RGB value always shares one material: 0x00FF8000 gives id
		/// (1&lt;&lt;60)|0xFF8000, named "Color Material #FF8000". With a name, the material is
		/// shared by name instead: an existing one takes the new color and is marked affected, and
		/// a new one gets a fresh id from uniqueMaterialID.
		/// </summary>
		public ulong SelectColorMaterial(int rgbColor, string name)
		{
			// The native color is set in the lower 24 bits
			// The color flag differentiates a black color material from MATERIAL_DEFAULT_UID

			ulong colorMatID = (ulong)rgbColor & 0xffffff;
			colorMatID = MATERIAL_COLOR_FLAG | colorMatID;
			string colorMatName = string.Format("Color Material #{0:X6}", (colorMatID & 0xffffff));

			// If this is a color material (NOT byLayer, byBlock) and user uses color as material
			if (useColorAsMaterial && name != null && name.Count() > 0)
			{
				// "byBlock" is shared per color, as in "byBlock #FF8000". Any other name is used
				// as is, so two colors with one name share one material whose color follows the
				// latest call.
				if (name == "byBlock")
				{
					colorMatName = string.Format("{0} #{1:X6}", name, (colorMatID & 0xffffff));
				}
				else
				{
					colorMatName = name;
				}

				LorderoMaterial CurLorderoMat = GetMaterial(colorMatName);
				// For an unknown name GetMaterial returns defaultMaterial, whose id is 0; the next
				// test relies on that.
				colorMatID = CurLorderoMat.materialID;

				// Previously set material of the same name
				if (colorMatID != defaultMaterial.materialID)
				{
					// If different color, change attribute
					if (CurLorderoMat.Color != rgbColor)
					{
						CurLorderoMat.Color = rgbColor;
						CurLorderoMat.IsMaterialDirty = true;
						affectedMaterials.Add(colorMatID);
					}

					return colorMatID;
				}
				// Material of matID not found in material library (First time adding custom color material to library)
				else
				{
					// Create a new material id with a unique sub id above the color bits
					colorMatID = MATERIAL_COLOR_FLAG | (++uniqueMaterialID << 32) | (ulong)(rgbColor & 0xffffff);
				}
			}

			// Setup the material request
			if (materialLibrary.ContainsKey(colorMatID) == false)
			{
				// CreateColorMaterial takes the color from the low 24 bits of the id, so the id
				// must carry the RGB value.
				CreateColorMaterial(colorMatID, colorMatName);
			}

			return colorMatID;
		}

		/// <summary>
		/// Appends (1), (2) and so on until no other library entry has the name, restarting the
		/// scan after each clash. The entry with materialID itself is ignored, so re-importing
		/// keeps its name. Example: with "Brick" and "Brick(1)" taken, "Brick" gives "Brick(1)" on
		/// the first clash and then "Brick(2)".
		/// </summary>
		protected string CreateUniqueMaterialName(string orgName, ulong materialID)
		{
			int suffix = 0;
			string uniqueName = orgName;
			bool uniqueFound = true;
			while (uniqueFound)
			{
				uniqueFound = false;
				foreach (LorderoMaterial lorderoMaterial in materialLibrary.Values)
				{
					// Ignore our own name
					if (lorderoMaterial.materialID != materialID)
					{
						// Compare upper case and lower case name
						if (string.Compare(lorderoMaterial.Name, uniqueName) == 0)
						{
							// Found existing name, make a new name
							suffix++;
							uniqueName = string.Format("{0}({1})", orgName, suffix);
							uniqueFound = true;
							break;
						}
					}
				}
			}
			return uniqueName;
		}

		/// <summary>
		/// Copies name, diffuse color, diffuse image texture and mapper into the entry and marks it
		/// dirty. An exception stops the copy part-way and is swallowed, so true is returned
		/// whenever both arguments are non-null.
		/// </summary>
		protected bool ImportMaterial(LorderoMaterial lorderoMaterial, Material cadMaterial)
		{
			if (lorderoMaterial == null || cadMaterial == null)
				return false;

			try
			{
				lorderoMaterial.Name = CreateUniqueMaterialName(cadMaterial.Name, lorderoMaterial.materialID);
				lorderoMaterial.Color = cadMaterial.Diffuse.Color.Color.TrueColor;
				lorderoMaterial.IsMaterialDirty = true;

				// The texture and mapper are only read when the diffuse channel is enabled and has
				// a map; otherwise the entry's earlier texture path and mapper stay.
				if ((cadMaterial.ChannelFlags & ChannelFlags.UseDiffuse) != 0)
				{
					if (cadMaterial.Diffuse.Map != null)
					{
						MaterialMap diffuse = cadMaterial.Diffuse.Map;
						if (diffuse.Texture is ImageFileTexture)
						{
							ImageFileTexture imageTexture = diffuse.Texture as ImageFileTexture;
							// FixTexturePath searches the known folders and returns an empty
							// string when the file is found nowhere.
							lorderoMaterial.ColorTexture.Path = FixTexturePath(imageTexture.SourceFileName);
							lorderoMaterial.ColorTexture.IsDirty = true;
						}

						// Set up the material mapper
						if (diffuse.Mapper != null)
						{
							lorderoMaterial.materialMapper = new LorderoMapper(diffuse.Mapper);
						}
						else
						{
							lorderoMaterial.materialMapper = null;
						}
					}
				}

				// Use double sided instead of backface culling so that transparent objects render within refraction
				lorderoMaterial.IsDoubleSided = cadMaterial.TwoSided || !lorderoMaterial.ColorTexture.HasTexture;
				lorderoMaterial.SurfaceType = LiveSyncSurface.Type.DEFAULT;
				// Glass is tested before water, so a name matching both becomes CLEAR.
				if(LiveSyncUtils.IsGlass(lorderoMaterial.Name)) {
					lorderoMaterial.SurfaceType = LiveSyncSurface.Type.CLEAR;
				}
				else if(LiveSyncUtils.IsWater(lorderoMaterial.Name)) {
					lorderoMaterial.SurfaceType = LiveSyncSurface.Type.WATER;
				}

				// File.Exists is false for an empty path, so only a found file gets its last write
				// time stored, in FILETIME units.
				if (File.Exists(lorderoMaterial.ColorTexture.Path))
				{
					lorderoMaterial.ColorTexture.IsDirty = true;
					lorderoMaterial.ColorTexture.ModifyTime = (ulong)File.GetLastWriteTime(lorderoMaterial.ColorTexture.Path).ToFileTime();
				}

				if (File.Exists(lorderoMaterial.BumpTexture.Path))
				{
					lorderoMaterial.BumpTexture.IsDirty = true;
					lorderoMaterial.BumpTexture.ModifyTime = (ulong)File.GetLastWriteTime(lorderoMaterial.BumpTexture.Path).ToFileTime();
				}
			}
			catch (Exception)
			{

			}
			return true;
		}

		/// <summary>
		/// Creates or refreshes a color material whose color is the low 24 bits of its id, so id
		/// (1&lt;&lt;60)|0x3366CC gets color 0x3366CC. It is double-sided, typed by name like
		/// imported materials, and marked affected.
		/// </summary>
		protected void CreateColorMaterial(ulong colorMaterialID, string name)
		{
			LorderoMaterial lorderoMaterial = null;
			if (materialLibrary.TryGetValue(colorMaterialID, out lorderoMaterial) == false)
			{
				lorderoMaterial = new LorderoMaterial();
				materialLibrary.Add(colorMaterialID, lorderoMaterial);
			}

			lorderoMaterial.materialID = colorMaterialID;

			lorderoMaterial.Name = CreateUniqueMaterialName(name, colorMaterialID);
			lorderoMaterial.Color = (int)(colorMaterialID & 0xFFFFFF);
			lorderoMaterial.SurfaceType = LiveSyncSurface.Type.DEFAULT;
			lorderoMaterial.IsMaterialDirty = true;
            lorderoMaterial.IsDoubleSided = true;
            lorderoMaterial.SurfaceType = LiveSyncSurface.Type.DEFAULT;
            if (LiveSyncUtils.IsGlass(lorderoMaterial.Name))
            {
                lorderoMaterial.SurfaceType = LiveSyncSurface.Type.CLEAR;
            }
            else if (LiveSyncUtils.IsWater(lorderoMaterial.Name))
            {
                lorderoMaterial.SurfaceType = LiveSyncSurface.Type.WATER;
            }

            affectedMaterials.Add(colorMaterialID);
        }

        /// <summary>
        /// Creates the live surface on first use, named after the material. Color, name and type
        /// are sent only when the material is dirty, and the texture only when the texture is
        /// dirty. Both flags are cleared afterwards unless a surface call throws first.
        /// </summary>
        protected void MaterialUpdateBlock(LorderoMaterial lorderoMaterial)
		{
			if (lorderoMaterial == null)
				return;

			// Update backend objects
			LiveSyncSurface surface = lorderoMaterial.liveSurface;
			if (surface == null)
			{
				surface = liveDocument.CreateSurface(lorderoMaterial.Name, true);
				lorderoMaterial.liveSurface = surface;
			}
			if (lorderoMaterial.IsMaterialDirty)
			{
				// Any non-empty path counts as textured, whether or not the file exists.
				bool IsUsingTexture = lorderoMaterial.ColorTexture.Path != "";
				surface.SetColor(IsUsingTexture ? 0xffffff : lorderoMaterial.Color);
				surface.SetMaterialName(lorderoMaterial.Name, false);
				surface.SetType(lorderoMaterial.SurfaceType);
			}

            if (lorderoMaterial.ColorTexture.IsDirty)
            {
                // Apply dirty diffuse texture to material
                if (lorderoMaterial.ColorTexture.Path != "")
                {
                    surface.SetColorTexture(lorderoMaterial.ColorTexture.Path);
                }
                else
                {
                    // An emptied path removes a texture the surface had before.
                    surface.ClearColorTexture();
                }
            }

			lorderoMaterial.ColorTexture.IsDirty = false;
			lorderoMaterial.IsMaterialDirty = false;
		}

		/// <summary>
		/// Without a live document, DeleteMaterial still removes the entry from the library but the
		/// surface is left alone.
		/// </summary>
		protected void MaterialDeleteBlock(LorderoMaterial lorderoMaterial)
		{
			if (liveDocument != null)
				if (lorderoMaterial.liveSurface != null)
					liveDocument.DeleteSurface(ref lorderoMaterial.liveSurface);
		}

		protected void MaterialDeleteAssets(LorderoMaterial lorderoMaterial)
		{
			// Nothing to do
		}

		/// <summary>
		/// Any exception while reading the folder is swallowed and the folder is skipped.
		/// </summary>
		private void AddDocumentPath(Document document)
		{
			try
			{
				string documentFolder = Path.GetDirectoryName(document.Database.Filename);
				if (!textureFolders.Contains(documentFolder))
				{
					textureFolders.Add(documentFolder);
				}
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Fills textureFolders from several registry libraries and additionalTextureFolders from
		/// the support path. Each source runs in its own try block, so one failing source does not
		/// stop the others.
		/// </summary>
		private void CollectTexturesFolders()
		{
            RegistryKey keys;

            // Professional - ADSKAssetLibrary key in registry
            try
            {
                keys = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView);
                keys = keys.OpenSubKey(@"SOFTWARE\Autodesk\ADSKAssetLibrary");
                if (keys != null)
                {
                    string[] subkeyNames = keys.GetSubKeyNames();
                    for (int i = 0; i < keys.SubKeyCount; i++)
                    {
                        RegistryKey subKey = keys.OpenSubKey(subkeyNames[i]);
                        String textureString = (String)subKey.GetValue("LibraryPaths");
                        if (textureString != null)
                        {
                            // The LibraryPaths value is a file path; its folder plus
                            // assetlibrary_base.fbm becomes the texture folder.
                            textureString = Path.GetDirectoryName(textureString) + @"\assetlibrary_base.fbm";
                            if(!textureFolders.Contains(textureString))
                            {
                                textureFolders.Add(textureString);
                            }
                        }
                        subKey.Close();
                    }
                    keys.Close();
                }
            }
            catch (Exception)
            {
            }

            // Professional - ADSKTextureLibrary key in registry
            try
            {
                keys = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView);
				keys = keys.OpenSubKey(@"SOFTWARE\Autodesk\ADSKTextureLibrary");
                if (keys != null)
                {
                    string[] subkeyNames = keys.GetSubKeyNames();
                    for (int i = 0; i < keys.SubKeyCount; i++)
                    {
                        RegistryKey subKey = keys.OpenSubKey(subkeyNames[i]);
                        String textureString = (String)subKey.GetValue("LibraryPaths");
                        if (textureString != null)
                        {
                            // Here the texture folder is the value's folder plus the subkey name
                            // and Mats.
                            textureString = Path.GetDirectoryName(textureString) + @"\" + subkeyNames[i] + @"\Mats";
                            if (!textureFolders.Contains(textureString))
                            {
                                textureFolders.Add(textureString);
                            }
                        }
                        subKey.Close();
                    }
                    keys.Close();
                }
            }
            catch (Exception)
            {
            }

            // AutoCAD - ADSKTextureLibraryNew key in registry
            CollectADSKTextureLibraryNew(@"SOFTWARE\Autodesk\ADSKTextureLibraryNew");
            CollectADSKTextureLibraryNew(@"SOFTWARE\Autodesk\ADSKPrismTextureLibraryNew");

            try
            {
                string baseDirPath = AppDomain.CurrentDomain.BaseDirectory;

                dynamic acadApp = Autodesk.AutoCAD.ApplicationServices.Application.AcadApplication;
                // The support path is read through dynamic binding, so a missing member throws at
                // run time and lands in the catch below.
                dynamic filesPath = acadApp.Preferences.Files.SupportPath;
                string searchPath = filesPath;
                if (searchPath.Length > 0)
                {
                    string[] folders;
                    // A '|' anywhere in the path switches the separator from ';' to '|'.
                    if (searchPath.Contains('|'))
                    {
                        folders = searchPath.Split('|');
                    }
                    else
                    {
                        folders = searchPath.Split(';');
                    }

                    foreach (string folder in folders)
                    {
                        // Folders are resolved against the process base directory: relative
                        // entries become absolute, and rooted ones stay as they are because
                        // Path.Combine drops the base for them. Entries whose length plus the base
                        // length reaches 256 are skipped.
                        if(folder.Length + baseDirPath.Length < 256)
                        {
                            string searchFolder = Path.GetFullPath(Path.Combine(baseDirPath, folder));
                            if(Directory.Exists(searchFolder))
                            {
                                if (!additionalTextureFolders.Contains(searchFolder))
                                {
                                    additionalTextureFolders.Add(searchFolder);
                                }
                            }
                        }
                    }
                }
            }
            catch (System.Exception)
            {
                // Any failure drops every support folder gathered so far, while textureFolders is
                // kept.
                additionalTextureFolders.Clear();
            }
        }

        /// <summary>
        /// Walks two levels of subkeys; each leaf's LibraryPaths value yields its folder plus the
        /// first-level subkey name and Mats, e.g. a value in folder D under first-level key K gives
        /// D\K\Mats.
        /// </summary>
        private void CollectADSKTextureLibraryNew(string adskKey)
        {
            try
            {
                RegistryKey keys;
                keys = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView);
                keys = keys.OpenSubKey(adskKey);
                if (keys != null)
                {
                    string[] subkeyNames = keys.GetSubKeyNames();
                    for (int i = 0; i < keys.SubKeyCount; i++)
                    {
                        RegistryKey subKey = keys.OpenSubKey(subkeyNames[i]);

                        string[] lowkeyNames = subKey.GetSubKeyNames();
                        for (int j = 0; j < subKey.SubKeyCount; j++)
                        {
                            RegistryKey lowKey = subKey.OpenSubKey(lowkeyNames[j]);
                            String textureString = (String)lowKey.GetValue("LibraryPaths");
                            if (textureString != null)
                            {
                                textureString = Path.GetDirectoryName(textureString) + @"\" + subkeyNames[i] + @"\Mats";
                                if (!textureFolders.Contains(textureString))
                                {
                                    textureFolders.Add(textureString);
                                }
                            }
                            lowKey.Close();
                        }

                        subKey.Close();
                    }
                }

                keys.Close();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Resolves a texture in order: the path as given, then the bare file name against the
        /// working directory and textureFolders, then additionalTextureFolders. Returns "" when
        /// nothing matches, and the raw input if an exception occurs.
        /// </summary>
        private string FixTexturePath(string inputPath)
		{
			if (inputPath.Length == 0)
				return "";


			// Strip off the bitmap number eg. "Wood Light.jpg|1|2" where 1 = column and 2 = row
			string fixedPath = inputPath;
			if (fixedPath.IndexOf('|') >= 0)
				fixedPath = fixedPath.Remove(fixedPath.IndexOf('|'));

			string resolvedPath = fixedPath;
			try
			{
				// First see if we can access this file as is by looking in our filesearchpath with 
				// the path already defined either as absolute or relative
				if (File.Exists(resolvedPath))
					return resolvedPath;

				if (Path.IsPathRooted(resolvedPath))
					resolvedPath = Path.GetFileName(resolvedPath);

				if (File.Exists(resolvedPath) == false)
					resolvedPath = FindTextureInTextureFolders(resolvedPath);

				// If the file still don't exist, try to search through the 
				// AdditionalSearchPath path list
				if (!File.Exists(resolvedPath))
					resolvedPath = FindTextureInAdditionalTextureFolders(fixedPath);
			}
			catch (Exception)
			{
				resolvedPath = inputPath;
			}

			return resolvedPath;
		}

		/// <summary>
		/// Joins with a backslash and returns the first folder holding the file, so textureFolders
		/// order, starting with the drawing folder, decides which copy wins.
		/// </summary>
		private string FindTextureInTextureFolders(string file)
		{
			foreach (string folder in textureFolders)
			{
				if (File.Exists(folder + "\\" + file))
					return folder + "\\" + file;
			}

			return "";
		}

		/// <summary>
		/// Both passes use the full relative path first, so a match on it in any folder wins over a
		/// bare-name match in an earlier folder.
		/// </summary>
		private string FindTextureInAdditionalTextureFolders(string file)
		{
			foreach (string folder in additionalTextureFolders)
			{
				if (File.Exists(Path.Combine(folder, file)))
					return Path.Combine(folder, file);
			}

			file = Path.GetFileName(file);

			foreach (string folder in additionalTextureFolders)
			{
				if (File.Exists(Path.Combine(folder, file)))
					return Path.Combine(folder, file);
			}

			return "";
		}
        /// <summary>
        /// Encoders used to clean the characters of paths or names;
        /// characters that cannot be encoded are dropped
        /// </summary>
        protected static Encoding usAsciiEncoder = System.Text.Encoding.GetEncoding("us-ascii",
    new EncoderReplacementFallback(string.Empty),
    new DecoderExceptionFallback());
		protected static Encoding Utf16Encoder = System.Text.Encoding.GetEncoding("unicode",
new EncoderReplacementFallback(string.Empty),
new DecoderExceptionFallback());


		/// <summary>
		/// All registry reads use the 64-bit view.
		/// </summary>
		private static readonly RegistryView RegistryView = RegistryView.Registry64;
		/// <summary>
		/// Id 0 is the default material and also what ResolveXrefMaterial returns for an unknown
		/// id.
		/// </summary>
		public const ulong MATERIAL_DEFAULT_UID = 0ul;
		public const ulong MATERIAL_INVALID_UID = 0xFFFFFFFFFFFFFFFF;

		/// <summary>
		/// Bit 60 marks color materials; the RGB value sits in bits 0 to 23 and the counter for
		/// named colors from bit 32 up.
		/// </summary>
		public const ulong MATERIAL_COLOR_FLAG = 1ul << 60;

		/// <summary>
		/// Searched in insertion order: drawing folder first, then registry library folders.
		/// </summary>
		protected ICollection<string> textureFolders = new List<string>();
		protected ICollection<string> additionalTextureFolders = new List<string>();
		/// <summary>
		/// Ids waiting for UpdateMaterials; since it is a set, an id marked twice is sent once.
		/// </summary>
		protected System.Collections.Generic.HashSet<ulong> affectedMaterials = new HashSet<ulong>();
		/// <summary>
		/// Holds document and color materials, keyed by ObjectId hash or color id.
		/// </summary>
		protected System.Collections.Generic.Dictionary<ulong, LorderoMaterial> materialLibrary = new Dictionary<ulong, LorderoMaterial>();

		protected LiveSyncDocument liveDocument;
		protected Document document;
		protected Database pDatabase;
		/// <summary>
		/// The database whose entities are being loaded, changed by SetCurrentDataBase; pDatabase
		/// stays the document's.
		/// </summary>
		protected Database pCurrentDB;
		/// <summary>
		/// Counter for named color materials; Clear does not reset it, so ids stay distinct across
		/// Init calls.
		/// </summary>
		protected ulong uniqueMaterialID;

		protected LorderoMaterial defaultMaterial = new LorderoMaterial();

		/// <summary>
		/// Built-in ids of every xref database seen since the last Clear.
		/// </summary>
		protected HashSet<ulong> xRefByLayerId = new HashSet<ulong>();
		protected HashSet<ulong> xRefByBlockId = new HashSet<ulong>();
		protected HashSet<ulong> xRefGlobalId = new HashSet<ulong>();
		protected HashSet<ulong> xRefGeneralChipId = new HashSet<ulong>();
		protected ulong byLayerId, byBlockId, globalId, generalChipId;

		/// <summary>
		/// Maps an xref material id to a document material id, filled by SetCurrentDataBase through
		/// name matching.
		/// </summary>
		protected Dictionary<ulong, ulong> xRefMaterialDictionary = new Dictionary<ulong, ulong>();
		protected bool useColorAsMaterial;

		public float ScaleFactor { get; set; } // 场景缩放系数，默认为1
	}

}
