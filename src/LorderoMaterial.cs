/*
 * Describes a material: identity, category, surface type, colour and tint values, transparency and
 * optional colour and bump textures with their strengths and mapper. Dirty flags mark the material
 * and each texture as changed. The constructor creates both texture slots before calling Reset,
 * which sets every field it touches back to its default.
 */
using System;
using ASC = Autodesk.AutoCAD.Colors;
using ACM = Autodesk.AutoCAD.ColorPalette;
using ACC = Autodesk.AutoCAD.Colors;
using ACG = Autodesk.AutoCAD.GraphicsInterface;
using ASR = Autodesk.AutoCAD.Runtime;
using ASDB = Autodesk.AutoCAD.DatabaseServices;
using AS = Autodesk.AutoCAD;
using ASU = Autodesk.AutoCAD.Internal.Utils;

using LS = LiveSyncNET;

namespace LiveSyncForAutoCAD
{
    public class LorderoMaterial
    {
        public class TextureInfo
        {
            public string Path { set; get; }
            public ulong ModifyTime { set; get; }
            public bool IsDirty { set; get; }
            /// <summary>
            /// Only the empty string means no texture; a null Path would count as having one.
            /// </summary>
            public bool HasTexture { get { return Path != ""; } }

            public TextureInfo()
            {
                Reset();
            }

            public void Reset()
            {
                // Reset marks the texture dirty so a cleared slot is still reported as changed.
                IsDirty = true;
                ModifyTime = 0;
                Path = "";
            }
        }
        /// <summary>
        /// The constructor overwrites this with 0, so a new material has id 0.
        /// </summary>
        public ulong materialID = ulong.MaxValue;
        public string Name { set; get;  }
        public string Category { set; get; }
        public string LorderoLibraryId = "";
        public bool IsMaterialDirty { set; get; }
        public LS.LiveSyncSurface.Type SurfaceType { set; get; }
        public int Color;
        public int Tint;
        public float Transparency;

        public TextureInfo ColorTexture;
        public float ColorTextureAmount = 1.0f;

        public TextureInfo BumpTexture;
        public float BumpTextureAmount = 1.0f;

        public LorderoMapper materialMapper;

        public bool IsDoubleSided { set; get; }
        
        public LS.LiveSyncSurface liveSurface;

        public LorderoMaterial()
        {
            materialID = 0;
            Name = "Default material";
            ColorTexture = new TextureInfo();
            BumpTexture = new TextureInfo();
            // Must run after both TextureInfo objects exist, since Reset calls their Reset and
            // would throw on null.
            Reset();
        }

        /// <summary>
        /// Leaves Name, materialID, IsDoubleSided, materialMapper and liveSurface as they are.
        /// </summary>
        public void Reset()
        {
            IsMaterialDirty = true;
            Category = "";
            LorderoLibraryId = "";
            SurfaceType = LS.LiveSyncSurface.Type.Generic;
            // The unchecked cast is needed because the literal exceeds int.MaxValue, so the stored
            // int is negative.
            Color = unchecked((int)0xFFAAAAAA);
            Tint = unchecked((int)0xFFFFFFFF);
            Transparency = 0.0f;
            ColorTexture.Reset();
            ColorTextureAmount = 1.0f;
            BumpTexture.Reset();
            // Unlike its field initializer of 1.0, this sets 0, so a freshly constructed material
            // has a bump amount of 0.
            BumpTextureAmount = 0.0f;
        }
    }
}
