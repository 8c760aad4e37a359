/*
 * Holds a mutable per-enemy record that pairs an untyped prefab and reference object with optional
 * numeric ids, a name and an added flag.
 */
using System.Net.Sockets;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using System.Numerics;
using REFrameworkNET;
using REFrameworkNET.Attributes;
using ImGuiNET;

namespace RE3DotNet_CC {
    public class EnemyPrefabData {
        public object Prefab { get; set; }
        /// <summary>
        /// Nullable, so it stays null until assigned; an unset id is distinct from a real id of
        /// zero.
        /// </summary>
        public int? TypeId { get; set; }
        public object Ref { get; set; }
        public int? KindId { get; set; }
        public bool RefAdded { get; set; } = false;
        public string Name { get; set; } = "";

        public EnemyPrefabData() {
        }
    }
}
