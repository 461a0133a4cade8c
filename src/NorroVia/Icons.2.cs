using BepInEx;
using UnityEngine;

namespace NorroVia
{
    internal static class Icons
    {
        private static DrabeDex.IconSheet _sheet;
        /// <summary>
        /// The sheet is created on the first request and reused after that. Its warnings go to
        /// Tools.Log only when that is set.
        /// </summary>
        internal static Sprite For(string id, Sprite under) => (_sheet ?? (_sheet = new DrabeDex.IconSheet(typeof(Icons).Assembly, "NorroVia.CreativeIcons", w => Tools.Log?.LogWarning(w)))).For(id, under);
    }
}
