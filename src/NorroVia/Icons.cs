// Tool icons, read once from the NorroVia.CreativeIcons icon sheet embedded in the
// plugin's DLL; problems with the sheet go to the log as warnings.
using DrabeDex;
using UnityEngine;

namespace NorroVia
{
    internal static class Icons
    {
        private static IconSheet _sheet;

        /// <summary>
        /// The sheet is created on the first call and reused after that; its warnings go to
        /// Tools.Log and are dropped while that is null.
        /// </summary>
        internal static Sprite For(string id, Sprite under) =>
            (_sheet ?? (_sheet = new IconSheet(typeof(Icons).Assembly,
                "NorroVia.CreativeIcons", w => Tools.Log?.LogWarning(w)))).For(id, under);
    }
}
