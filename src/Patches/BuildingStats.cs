/*
 * Builds a census of building pieces a slice at a time. Each Tick scans the next 300 WearNTear
 * instances into one shared Counts object. When the index reaches the end of the instance list, it
 * formats the totals into a report string and starts a fresh pass. Report returns the string from
 * the last finished pass that found any pieces, or null until one has finished.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace LeanHeim.Patches;

internal static class BuildingStats {
    /// <summary>
    /// Built once as a field-ref delegate that reads each piece's private m_renderers list.
    /// </summary>
    private static readonly AccessTools.FieldRef<WearNTear, List<Renderer>> RenderersRef =
        AccessTools.FieldRefAccess<WearNTear, List<Renderer>>("m_renderers");

    private const int PiecesPerFrame = 300;

    private sealed class Counts {
        public int Pieces, Renderers, Active;
        public int Visible, ShadowCasters, VisibleShadowCasters;
        public int WithPropertyBlock, InstancingMaterials, Lods;
        public readonly HashSet<Material> Materials = [];
        public readonly HashSet<Mesh> Meshes = [];
    }

    private static int _index;
    private static Counts _scan = new();
    private static string _lastReport;

    internal static void Tick() {
        var all = WearNTear.GetAllInstances();
        // The Min keeps the loop inside the list, and it also covers a list that shrank below
        // _index: then end is below _index, nothing is scanned, and the pass finishes. With 700
        // pieces, a pass takes three ticks of 300, 300 and 100.
        var end = Mathf.Min(_index + PiecesPerFrame, all.Count);
        for (var i = _index; i < end; i++) Scan(all[i]);
        _index = end;
        if (_index < all.Count) return;
        // A pass that found no pieces keeps the previous report.
        if (_scan.Pieces > 0) _lastReport = Format(_scan);
        _scan = new Counts();
        _index = 0;
    }

    private static void Scan(WearNTear w) {
        if (w == null) return;
        _scan.Pieces++;
        if (w.GetComponent<LODGroup>() != null) _scan.Lods++;
        var renderers = RenderersRef(w);
        if (renderers == null) return;
        foreach (var r in renderers) {
            if (r == null) continue;
            _scan.Renderers++;
            // Disabled or inactive renderers count toward Renderers but not toward Active or any
            // later figure.
            if (!r.enabled || !r.gameObject.activeInHierarchy) continue;
            _scan.Active++;
            var casts = r.shadowCastingMode != UnityEngine.Rendering.ShadowCastingMode.Off;
            if (r.isVisible) {
                _scan.Visible++;
                if (casts) _scan.VisibleShadowCasters++;
            }
            if (casts) _scan.ShadowCasters++;
            if (r.HasPropertyBlock()) _scan.WithPropertyBlock++;
            var m = r.sharedMaterial;
            if (m != null) {
                _scan.Materials.Add(m);
                // Counted once per renderer, not per unique material, so Format prints it against
                // Active.
                if (m.enableInstancing) _scan.InstancingMaterials++;
            }
            // Only MeshRenderers with a MeshFilter add meshes; other renderer types add none.
            if (r is MeshRenderer && r.TryGetComponent(out MeshFilter f) && f.sharedMesh != null) _scan.Meshes.Add(f.sharedMesh);
        }
    }

    private static string Format(Counts c) =>
        $"  Buildings: pieces {c.Pieces} (with LODGroup {c.Lods}), renderers {c.Renderers}, active {c.Active}, " +
        $"visible now {c.Visible} (shadow casters among them {c.VisibleShadowCasters}), shadow casters total {c.ShadowCasters}, " +
        $"with property block {c.WithPropertyBlock}, instancing-enabled {c.InstancingMaterials}/{c.Active}, " +
        $"unique materials {c.Materials.Count}, unique meshes {c.Meshes.Count}";

    internal static string Report() => _lastReport;
}
