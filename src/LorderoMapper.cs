/*
 * Holds the projection, auto-transform mode and transform matrix taken from an AutoCAD Mapper. It
 * falls back to an identity transform when no mapper is given, and prints these three values for
 * inspection.
 */
using ASGI = Autodesk.AutoCAD.GraphicsInterface;
using ASGE = Autodesk.AutoCAD.Geometry;

namespace LiveSyncForAutoCAD
{
    public class LorderoMapper
     {
        public ASGE.Matrix3d Transform = ASGE.Matrix3d.Identity;
        public ASGI.Projection Projection;
        public ASGI.AutoTransform AutoTransform;

        public LorderoMapper() { }

        /// <summary>
        /// A null mapper leaves Transform at identity and Projection and AutoTransform at their
        /// enum defaults.
        /// </summary>
        public LorderoMapper(ASGI.Mapper acadMapper)
        {
            if (acadMapper == null)
            { 
                return; 
            }
            
            Projection = acadMapper.Projection;
            AutoTransform = acadMapper.AutoTransform;
            // Built from the source matrix's element array.
            Transform = new ASGE.Matrix3d(acadMapper.Transform.ToArray());
        }

        public override string ToString()
        {
            // The projection and auto-transform come first on one line, and the formatted matrix
            // follows on a new line.
            return string.Format("projection({0}) transform({1})\n{2}", 
                Projection, AutoTransform, 
                CADBaseGeometry.PrintTransform(Transform));
        }
    }
}
