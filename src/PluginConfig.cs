/*
 * Holds a single static minimum required version, major 8 and minor 5.
 */
using LiveSyncNET;

namespace LiveSyncForAutoCAD
{
    class PluginConfig
    {
        public static LorderoVersion MIN_REQ_LORDERO_VERSION = new LorderoVersion(8, 5);
    }
}
