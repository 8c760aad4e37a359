/*
 * Finds, logs and removes accessory game objects by walking the live scene through REFramework's
 * reflection-style calls. GetSceneRootGameObjects gets the current scene from the via.SceneManager
 * singleton. TryResolveSceneRootGameObjects probes that scene for roots and named folders, and
 * EnumerateFolderChildren and TryResolveGameObjectFromUnknown turn folders and wrappers into game
 * objects. Each root is walked with EnumerateChildGameObjectsRecursive, and labels are tested by
 * IsAccessoryObjectName (strict) or HasAccessoryNameHint (loose).
 * RemoveAccessoryAttachmentsFromScene destroys strict matches; the scan, list and snapshot methods
 * only log, with signature fields suppressing repeats and _accessorySceneSnapshot holding the diff
 * baseline.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using REFrameworkNET;

namespace RE3DotNet_CC
{
    public partial class GameState
    {
        /// <summary>
        /// Unloads one accessory entry by passing its get_AccessoryType value to the costume
        /// manager's unloadAccessory. Entries whose type has no get_AccessoryType, or that return
        /// null for it, are left alone. Every exception is swallowed, so the caller gets no signal
        /// that the unload failed.
        /// </summary>
        private void TryUnregisterAccessoryEntry(ManagedObject costumeManager, ManagedObject entry)
        {
            try
            {
                var entryType = entry.GetTypeDefinition();
                if (entryType?.FindMethod("get_AccessoryType") != null)
                {
                    var accessoryType = entry.Call("get_AccessoryType");
                    if (accessoryType != null)
                    {
                        costumeManager.Call("unloadAccessory", accessoryType);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Logs the accessory list only when it looks different from the last logged one. The
        /// signature is the entry count plus up to five names, so three entries named A, B and C
        /// give "3|A,B,C", and an identical list on the next call logs nothing. A change beyond the
        /// first five named entries that keeps the count the same is not noticed.
        /// </summary>
        private void LogAccessoryListSnapshot(List<ManagedObject> entries)
        {
            try
            {
                var sampleNames = new List<string>();
                foreach (var entry in entries)
                {
                    // Entries that yield no name are skipped and do not count toward the five
                    // samples.
                    var name = TryGetAccessoryEntryName(entry);
                    if (!string.IsNullOrEmpty(name))
                        sampleNames.Add(name);
                    if (sampleNames.Count >= 5)
                        break;
                }

                var signature = $"{entries.Count}|{string.Join(",", sampleNames)}";
                if (signature == _lastAccessoryListSignature)
                    return;

                _lastAccessoryListSignature = signature;
                // "n/a" is only for the log text; the signature above still uses the empty join.
                var sample = sampleNames.Count > 0 ? string.Join(", ", sampleNames) : "n/a";
                LogInfo($"GameState: AccessoryList entries={entries.Count}, sample={sample}");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Picks a display name in priority order: the accessory type's text, then the entry's game
        /// object name, then the entry's type name. A throwing get_AccessoryType falls through to
        /// the later probes, but the get_GameObject call is not guarded, so its exceptions reach
        /// the caller. When get_GameObject exists but returns null or a non-UnifiedObject, the
        /// result is null and the type name is not tried.
        /// </summary>
        private string TryGetAccessoryEntryName(ManagedObject entry)
        {
            var entryType = entry.GetTypeDefinition();
            if (entryType?.FindMethod("get_AccessoryType") != null)
            {
                try
                {
                    var accessoryType = entry.Call("get_AccessoryType");
                    if (accessoryType != null)
                        return accessoryType.ToString();
                }
                catch
                {
                }
            }

            if (entryType?.FindMethod("get_GameObject") != null)
            {
                var gameObject = entry.Call("get_GameObject") as UnifiedObject;
                return gameObject != null ? GetGameObjectName(gameObject) : null;
            }

            return entryType?.Name ?? entryType?.FullName;
        }

        /// <summary>
        /// Diagnostic walk under one root that only logs, never changes the scene. maxDepth bounds
        /// the child walk and maxNames caps the matches list and the non-match sample list
        /// separately. The full path is looked up only when the plain name is empty, so a "(path)"
        /// suffix appears only for unnamed objects.
        /// </summary>
        private void LogAccessoryCandidateObjects(UnifiedObject rootGameObject, string label, int maxDepth, int maxNames)
        {
            if (rootGameObject == null)
            {
                LogInfo($"GameState: Accessory scan ({label}) skipped - root is null");
                return;
            }

            var rootTransform = GetGameObjectTransform(rootGameObject);
            if (rootTransform == null)
            {
                LogInfo($"GameState: Accessory scan ({label}) skipped - root transform missing");
                return;
            }

            var matches = new List<string>();
            var otherSamples = new List<string>();
            int totalInspected = 0;
            int namedCount = 0;
            foreach (var childGo in EnumerateChildGameObjectsRecursive(rootTransform, maxDepth))
            {
                // The root itself is excluded from every count.
                if (childGo == null || ReferenceEquals(childGo, rootGameObject))
                    continue;
                totalInspected++;

                var name = GetGameObjectName(childGo);
                var fullPath = string.IsNullOrEmpty(name) ? TryGetGameObjectFullPath(childGo) : null;
                var entryLabel = string.IsNullOrEmpty(name) ? fullPath : name;
                // Objects with neither a name nor a path still count in totalInspected, which is
                // how the unnamed figure below is formed.
                if (string.IsNullOrEmpty(entryLabel))
                {
                    continue;
                }
                namedCount++;

                // Either the strict id test or the loose hint test counts as a match here, so this
                // log can list objects that removal would leave in place.
                if (IsAccessoryObjectName(entryLabel) || HasAccessoryNameHint(entryLabel))
                {
                    if (matches.Count < maxNames)
                        matches.Add(string.IsNullOrEmpty(fullPath) ? entryLabel : $"{entryLabel} ({fullPath})");
                }
                else if (otherSamples.Count < maxNames)
                {
                    otherSamples.Add(entryLabel);
                }
            }

            // For example, 10 inspected with 7 labelled gives unnamed=3.
            var unnamedCount = totalInspected - namedCount;
            // Exactly one log line is written: matches win over samples, and samples over the bare
            // counts.
            if (matches.Count > 0)
            {
                LogInfo($"GameState: Accessory scan ({label}) total={totalInspected}, named={namedCount}, unnamed={unnamedCount}, matches={string.Join(", ", matches)}");
            }
            else if (otherSamples.Count > 0)
            {
                LogInfo($"GameState: Accessory scan ({label}) total={totalInspected}, named={namedCount}, unnamed={unnamedCount}, sample={string.Join(", ", otherSamples)}");
            }
            else
            {
                LogInfo($"GameState: Accessory scan ({label}) total={totalInspected}, named={namedCount}, unnamed={unnamedCount}");
            }
        }

        /// <summary>
        /// Loose, case-insensitive substring test. Short tokens such as "cap" or "hat" also hit
        /// inside longer words, for example "Escape" contains "cap". In this file it feeds only
        /// logging and the snapshot diff; RemoveAccessoryAttachmentsFromScene relies on
        /// IsAccessoryObjectName alone.
        /// </summary>
        private static bool HasAccessoryNameHint(string name)
        {
            return name.IndexOf("ac0", StringComparison.OrdinalIgnoreCase) >= 0
                   || name.IndexOf("accessory", StringComparison.OrdinalIgnoreCase) >= 0
                   || name.IndexOf("hat", StringComparison.OrdinalIgnoreCase) >= 0
                   || name.IndexOf("helmet", StringComparison.OrdinalIgnoreCase) >= 0
                   || name.IndexOf("head", StringComparison.OrdinalIgnoreCase) >= 0
                   || name.IndexOf("cap", StringComparison.OrdinalIgnoreCase) >= 0
                   || name.IndexOf("mask", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Walks every scene root to depth 80 and destroys each object whose name or full path
        /// passes IsAccessoryObjectName. It returns true once any destroy was issued;
        /// DestroyGameObject swallows its own errors, so true means attempted rather than
        /// confirmed. With no roots it logs and returns false without walking.
        /// </summary>
        private bool RemoveAccessoryAttachmentsFromScene()
        {
            try
            {
                var rootList = GetSceneRootGameObjects();
                if (rootList.Count == 0)
                {
                    LogInfo("GameState: Accessory scan (scene) skipped - root not found");
                    return false;
                }

                var removed = false;
                int totalInspected = 0;
                int namedCount = 0;
                var removedNames = new List<string>();
                // Roots found by different probes can overlap, so this set makes sure each object
                // is counted and destroyed at most once per call.
                var seen = new HashSet<UnifiedObject>();
                foreach (var root in rootList)
                {
                    var rootTransform = GetGameObjectTransform(root);
                    if (rootTransform == null)
                        continue;

                    foreach (var childGo in EnumerateChildGameObjectsRecursive(rootTransform, 80))
                    {
                        if (childGo == null || !seen.Add(childGo))
                            continue;
                        totalInspected++;

                        var name = GetGameObjectName(childGo);
                        // Unlike the candidate scan, the full path is always fetched here, so a
                        // child with a plain name such as "mesh" is still removed when its path
                        // contains a known accessory id.
                        var fullPath = TryGetGameObjectFullPath(childGo);
                        var label = string.IsNullOrEmpty(name) ? fullPath : name;
                        if (string.IsNullOrEmpty(label))
                            continue;
                        namedCount++;

                        var matchPrimary = IsAccessoryObjectName(label);
                        var matchPath = !string.IsNullOrEmpty(fullPath) && IsAccessoryObjectName(fullPath);
                        if (!matchPrimary && !matchPath)
                            continue;

                        DestroyGameObject(childGo);
                        removed = true;
                        // The name list is capped at 20, and the logged removed= figure is the
                        // length of this list, so it tops out at 20.
                        if (removedNames.Count < 20)
                            removedNames.Add(string.IsNullOrEmpty(fullPath) ? label : $"{label} ({fullPath})");
                    }
                }

                var unnamedCount = totalInspected - namedCount;
                if (removed)
                {
                    LogInfo($"GameState: Accessory scan (scene) total={totalInspected}, named={namedCount}, unnamed={unnamedCount}, removed={removedNames.Count}: {string.Join(", ", removedNames)}");
                }
                else
                {
                    LogInfo($"GameState: Accessory scan (scene) total={totalInspected}, named={namedCount}, unnamed={unnamedCount}, removed=0");
                }

                return removed;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Captures the baseline once; further calls do nothing until LogAccessorySceneSnapshotDiff
        /// replaces it. A failed build leaves it null, so the next call tries again.
        /// </summary>
        private void CaptureAccessorySceneSnapshotIfNeeded()
        {
            if (_accessorySceneSnapshot != null)
                return;
            _accessorySceneSnapshot = BuildAccessorySceneSnapshot();
        }

        /// <summary>
        /// Rebuilds the snapshot and stores it as the new baseline before comparing, so each diff
        /// covers only the span since the previous call. If either side is null nothing is logged,
        /// yet the baseline is still replaced. Only additions are reported: before {A,B} and after
        /// {A,B,C} gives added=1, while names that vanished are ignored. At most 30 matching names
        /// are printed.
        /// </summary>
        private void LogAccessorySceneSnapshotDiff()
        {
            var before = _accessorySceneSnapshot;
            var after = BuildAccessorySceneSnapshot();
            _accessorySceneSnapshot = after;
            if (before == null || after == null)
                return;

            var added = after.Except(before).ToList();
            if (added.Count == 0)
                return;

            var matched = added.Where(name => IsAccessoryObjectName(name) || HasAccessoryNameHint(name)).Take(30).ToList();
            if (matched.Count > 0)
            {
                LogInfo($"GameState: Accessory snapshot diff added={added.Count}, matches={matched.Count}: {string.Join(", ", matched)}");
            }
            else
            {
                LogInfo($"GameState: Accessory snapshot diff added={added.Count}");
            }
        }

        /// <summary>
        /// Collects a label for every object under every root, preferring the full path over the
        /// plain name, which is the reverse of the removal label. The set is case-insensitive, so
        /// labels differing only in case collapse to one. Null (no roots or an exception) is kept
        /// distinct from an empty set so the diff can skip comparing.
        /// </summary>
        private HashSet<string> BuildAccessorySceneSnapshot()
        {
            try
            {
                var rootList = GetSceneRootGameObjects();
                if (rootList.Count == 0)
                {
                    LogInfo("GameState: Accessory snapshot skipped - scene root not found");
                    return null;
                }

                var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var seen = new HashSet<UnifiedObject>();
                foreach (var root in rootList)
                {
                    var rootTransform = GetGameObjectTransform(root);
                    if (rootTransform == null)
                        continue;

                    foreach (var childGo in EnumerateChildGameObjectsRecursive(rootTransform, 80))
                    {
                        if (childGo == null || !seen.Add(childGo))
                            continue;
                        var name = GetGameObjectName(childGo);
                        var fullPath = TryGetGameObjectFullPath(childGo);
                        var label = string.IsNullOrEmpty(fullPath) ? name : fullPath;
                        if (!string.IsNullOrEmpty(label))
                            names.Add(label);
                    }
                }

                return names;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Gets the current scene from the managed via.SceneManager singleton, and asks the native
        /// singleton only when the managed one is absent. The scene must come back as a
        /// ManagedObject; anything else, a null, or an exception yields an empty list. When
        /// resolution finds no roots, the failure is handed to LogSceneRootLookupFailure, which
        /// limits its own repeats.
        /// </summary>
        private List<UnifiedObject> GetSceneRootGameObjects()
        {
            try
            {
                object sceneObj = null;
                var sceneManager = API.GetManagedSingleton("via.SceneManager");
                if (sceneManager != null)
                {
                    sceneObj = sceneManager.Call("get_CurrentScene");
                }
                else
                {
                    var nativeSceneManager = API.GetNativeSingleton("via.SceneManager");
                    if (nativeSceneManager != null)
                        sceneObj = nativeSceneManager.Call("get_CurrentScene");
                }

                if (sceneObj == null)
                    return new List<UnifiedObject>();

                var managedScene = sceneObj as ManagedObject;
                if (managedScene == null)
                    return new List<UnifiedObject>();

                var results = TryResolveSceneRootGameObjects(managedScene);
                if (results.Count == 0)
                    LogSceneRootLookupFailure(managedScene);
                return results;
            }
            catch
            {
                return new List<UnifiedObject>();
            }
        }

        /// <summary>
        /// Runs every probe rather than stopping at the first hit: root getter methods, then root
        /// fields, then a fixed list of folder names passed to findFolder along with everything
        /// nested beneath each folder. Distinct at the end drops objects found by more than one
        /// probe.
        /// </summary>
        private List<UnifiedObject> TryResolveSceneRootGameObjects(ManagedObject sceneObj)
        {
            var sceneType = sceneObj.GetTypeDefinition();
            if (sceneType == null)
                return new List<UnifiedObject>();

            var results = new List<UnifiedObject>();

            var rootMethods = new[] { "get_Root", "get_RootFolder", "get_RootObject", "get_RootGameObject", "get_GameObject" };
            foreach (var methodName in rootMethods)
            {
                if (sceneType.FindMethod(methodName) == null)
                    continue;
                // A return that is not a UnifiedObject becomes null here, and
                // TryResolveGameObjectFromUnknown returns null for it.
                var root = sceneObj.Call(methodName) as UnifiedObject;
                var resolved = TryResolveGameObjectFromUnknown(root);
                if (resolved != null)
                    results.Add(resolved);
            }

            var rootFields = new[] { "Root", "RootFolder", "RootObject", "RootGameObject", "GameObject" };
            foreach (var fieldName in rootFields)
            {
                if (sceneType.FindField(fieldName) == null)
                    continue;
                var root = sceneObj.GetField(fieldName) as UnifiedObject;
                var resolved = TryResolveGameObjectFromUnknown(root);
                if (resolved != null)
                    results.Add(resolved);
            }

            if (sceneType.FindMethod("findFolder") != null)
            {
                var rootNames = new[] { "root", "Root", "GUI_Rogue", "ModdedTemporaryObjects" };
                foreach (var rootName in rootNames)
                {
                    var folderObj = sceneObj.Call("findFolder", rootName);
                    var folder = folderObj as UnifiedObject;
                    if (folder == null)
                        continue;

                    // A found folder contributes itself when it resolves to a game object, plus
                    // whatever lies beneath it.
                    var folderAsGo = TryResolveGameObjectFromUnknown(folder);
                    if (folderAsGo != null)
                        results.Add(folderAsGo);

                    results.AddRange(GatherGameObjectsFromFolder(folder));
                }
            }

            return results.Distinct().ToList();
        }

        /// <summary>
        /// Keeps only the folder entries, up to depth 6, that resolve to a game object.
        /// </summary>
        private List<UnifiedObject> GatherGameObjectsFromFolder(UnifiedObject folder)
        {
            var results = new List<UnifiedObject>();
            foreach (var entry in EnumerateFolderEntries(folder, 6))
            {
                var go = TryResolveGameObjectFromUnknown(entry);
                if (go != null)
                    results.Add(go);
            }
            return results;
        }

        /// <summary>
        /// Lazy depth-first, pre-order walk: a child is yielded before its descendants. With
        /// maxDepth 6 the calls run 6, 5, ... 0 and stop at -1, so children up to seven levels
        /// below the folder are produced. Repeats are not filtered here; callers such as
        /// TryResolveSceneRootGameObjects remove duplicates afterwards.
        /// </summary>
        private IEnumerable<UnifiedObject> EnumerateFolderEntries(UnifiedObject folder, int maxDepth)
        {
            if (maxDepth < 0)
                yield break;

            foreach (var child in EnumerateFolderChildren(folder))
            {
                yield return child;
                foreach (var nested in EnumerateFolderEntries(child, maxDepth - 1))
                    yield return nested;
            }
        }

        /// <summary>
        /// Lists a folder's direct children in one of two ways. If some count method returns a
        /// positive integer and some index getter exists, it calls that getter for 0..count-1 and
        /// returns at once; a count of 3 with get_Child gives get_Child(0), get_Child(1),
        /// get_Child(2). Otherwise it adds the results of every collection getter that exists,
        /// which can overlap. A type with no definition yields an empty list.
        /// </summary>
        private IEnumerable<UnifiedObject> EnumerateFolderChildren(UnifiedObject folder)
        {
            var results = new List<UnifiedObject>();
            var folderType = folder.GetTypeDefinition();
            if (folderType == null)
                return results;
            // Logs this folder type's relevant method names once, which helps when none of the
            // probes below match.
            LogFolderTypeMethodsIfNeeded(folderType);

            var countMethods = new[]
            {
                "get_ChildCount",
                "get_FolderCount",
                "get_ChildFolderCount",
                "get_Count",
                "get_Length",
                "get_Size",
                "get_Num"
            };
            var getAtMethods = new[]
            {
                "get_Child",
                "GetChild",
                "get_Folder",
                "GetFolder",
                "get_ChildFolder",
                "GetChildFolder",
                "get_Item",
                "Get"
            };

            int? countValue = null;
            foreach (var name in countMethods)
            {
                if (folderType.FindMethod(name) == null)
                    continue;
                var countObj = folder.Call(name);
                // The count is parsed from its text, so any return whose text is an integer works;
                // a null or non-integer result moves on to the next name.
                if (countObj != null && int.TryParse(countObj.ToString(), out var parsed))
                {
                    countValue = parsed;
                    break;
                }
            }

            if (countValue.HasValue && countValue.Value > 0)
            {
                // The getter is chosen on its own, so the count and the getter may come from
                // different naming families.
                var getter = getAtMethods.FirstOrDefault(methodName => folderType.FindMethod(methodName) != null);
                if (!string.IsNullOrEmpty(getter))
                {
                    for (int i = 0; i < countValue.Value; i++)
                    {
                        var child = folder.Call(getter, i) as UnifiedObject;
                        if (child != null)
                            results.Add(child);
                    }
                    return results;
                }
            }

            if (folderType.FindMethod("get_Children") != null)
            {
                var children = folder.Call("get_Children");
                foreach (var child in EnumerateUnifiedList(children))
                    results.Add(child);
            }

            if (folderType.FindMethod("get_Folders") != null)
            {
                var childFolders = folder.Call("get_Folders");
                foreach (var child in EnumerateUnifiedList(childFolders))
                    results.Add(child);
            }

            if (folderType.FindMethod("getAllSubFolders") != null)
            {
                var allSub = folder.Call("getAllSubFolders");
                foreach (var child in EnumerateUnifiedList(allSub))
                    results.Add(child);
            }

            if (folderType.FindMethod("get_SceneFolder") != null)
            {
                var sceneFolder = folder.Call("get_SceneFolder");
                if (sceneFolder is UnifiedObject sceneFolderObj)
                    results.Add(sceneFolderObj);
            }

            return results;
        }

        /// <summary>
        /// Logs, once per folder type name for the life of this GameState, up to 40 method names
        /// containing child-, folder- or object-related words. Types with neither Name nor FullName
        /// all share the key "Folder" and so are logged only once together.
        /// </summary>
        private void LogFolderTypeMethodsIfNeeded(TypeDefinition folderType)
        {
            if (folderType == null)
                return;
            var signature = folderType.Name ?? folderType.FullName ?? "Folder";
            if (_loggedFolderTypeSignatures.Contains(signature))
                return;
            _loggedFolderTypeSignatures.Add(signature);

            var methods = new List<string>();
            foreach (var method in folderType.Methods)
            {
                var name = method.Name;
                if (name.IndexOf("Child", StringComparison.OrdinalIgnoreCase) >= 0
                    || name.IndexOf("Folder", StringComparison.OrdinalIgnoreCase) >= 0
                    || name.IndexOf("GameObject", StringComparison.OrdinalIgnoreCase) >= 0
                    || name.IndexOf("Transform", StringComparison.OrdinalIgnoreCase) >= 0
                    || name.IndexOf("Object", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    methods.Add(name);
                    if (methods.Count >= 40)
                        break;
                }
            }

            LogInfo($"GameState: Folder type '{signature}' methods: {string.Join(", ", methods)}");
        }

        /// <summary>
        /// Explains a failed root lookup, logging only when the scene type name or findFolder
        /// availability changes, so the same failure repeated every update logs once. When
        /// findFolder exists, it tries the same four folder names as TryResolveSceneRootGameObjects
        /// and logs what each returns and whether it resolves to a game object. Errors are
        /// swallowed.
        /// </summary>
        private void LogSceneRootLookupFailure(ManagedObject sceneObj)
        {
            try
            {
                var sceneType = sceneObj.GetTypeDefinition();
                var typeName = sceneType?.Name ?? sceneType?.FullName ?? "unknown";
                var hasFindFolder = sceneType?.FindMethod("findFolder") != null;
                var signature = $"{typeName}|findFolder={hasFindFolder}";
                if (_lastSceneRootLookupSignature == signature)
                    return;
                _lastSceneRootLookupSignature = signature;
                LogInfo($"GameState: Scene root lookup failed (type={typeName}, findFolder={hasFindFolder})");

                if (hasFindFolder)
                {
                    var rootNames = new[] { "root", "Root", "GUI_Rogue", "ModdedTemporaryObjects" };
                    foreach (var rootName in rootNames)
                    {
                        var folderObj = sceneObj.Call("findFolder", rootName);
                        LogInfo($"GameState: Scene findFolder '{rootName}' => {DescribeSceneObject(folderObj)}");
                        if (folderObj is UnifiedObject folder)
                        {
                            LogFolderTypeMethodsIfNeeded(folder.GetTypeDefinition());
                            var go = TryResolveGameObjectFromUnknown(folder);
                            LogInfo($"GameState: Scene findFolder '{rootName}' resolved GameObject={(go != null)}");
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Short type description for log lines, such as "ManagedObject:" plus the type name. The
        /// managed check runs before the native one; other values show their CLR type name.
        /// </summary>
        private static string DescribeSceneObject(object obj)
        {
            if (obj == null)
                return "null";
            if (obj is ManagedObject managed)
            {
                var typeName = managed.GetTypeDefinition()?.Name ?? managed.GetTypeDefinition()?.FullName ?? "ManagedObject";
                return $"ManagedObject:{typeName}";
            }
            if (obj is NativeObject native)
            {
                var typeName = native.GetTypeDefinition()?.Name ?? native.GetTypeDefinition()?.FullName ?? "NativeObject";
                return $"NativeObject:{typeName}";
            }
            return obj.GetType().Name;
        }

        private UnifiedObject TryResolveGameObjectFromUnknown(UnifiedObject obj)
        {
            return TryResolveGameObjectFromUnknown(obj, 0);
        }

        /// <summary>
        /// Walks from an arbitrary object to a game object. The order is: direct get_GameObject,
        /// then get_Transform followed by the transform's owner, then recursion through wrapper
        /// methods and fields, and finally the object itself if its type name contains
        /// "GameObject". Recursion stops once depth passes 4, so at most five levels are tried.
        /// Because get_Parent and owner links are among the wrappers, the result can be an
        /// ancestor's game object rather than the object's own.
        /// </summary>
        private UnifiedObject TryResolveGameObjectFromUnknown(UnifiedObject obj, int depth)
        {
            if (obj == null || depth > 4)
                return null;

            var t = obj.GetTypeDefinition();
            if (t == null)
                return null;

            // Whatever get_GameObject returns is final, even null; later probes are not tried.
            if (t.FindMethod("get_GameObject") != null)
                return obj.Call("get_GameObject") as UnifiedObject;

            if (t.FindMethod("get_Transform") != null)
            {
                var transform = obj.Call("get_Transform") as UnifiedObject;
                // A transform that comes back null ends the search here rather than falling
                // through to the wrapper probes.
                return transform != null ? GetTransformGameObject(transform) : null;
            }

            var wrapperMethods = new[]
            {
                "get_Root",
                "get_RootFolder",
                "get_RootObject",
                "get_RootGameObject",
                "get_Object",
                "get_Target",
                "get_Parent",
                "get_ParentFolder",
                "get_Folder",
                "get_Owner",
                "get_OwnerGameObject"
            };

            foreach (var methodName in wrapperMethods)
            {
                if (t.FindMethod(methodName) == null)
                    continue;
                var inner = obj.Call(methodName) as UnifiedObject;
                var resolved = TryResolveGameObjectFromUnknown(inner, depth + 1);
                if (resolved != null)
                    return resolved;
            }

            var wrapperFields = new[]
            {
                "Root",
                "RootFolder",
                "RootObject",
                "RootGameObject",
                "GameObject",
                "gameObject",
                "_gameObject",
                "m_GameObject",
                "Object",
                "Parent",
                "ParentFolder",
                "Owner",
                "OwnerGameObject",
                "ownerGameObject",
            };

            foreach (var fieldName in wrapperFields)
            {
                if (t.FindField(fieldName) == null)
                    continue;
                var inner = obj.GetField(fieldName) as UnifiedObject;
                var resolved = TryResolveGameObjectFromUnknown(inner, depth + 1);
                if (resolved != null)
                    return resolved;
            }

            // This last-resort check runs only when no probe above exists or resolves.
            var typeName = t.Name ?? t.FullName;
            if (!string.IsNullOrEmpty(typeName)
                && typeName.IndexOf("GameObject", StringComparison.OrdinalIgnoreCase) >= 0)
                return obj;

            return null;
        }

        /// <summary>
        /// Gets a transform's owner via get_GameObject, or else the ownerGameObject field; null
        /// when neither exists or the value is not a UnifiedObject.
        /// </summary>
        private UnifiedObject GetTransformGameObject(UnifiedObject transform)
        {
            var transformType = transform.GetTypeDefinition();
            if (transformType?.FindMethod("get_GameObject") != null)
                return transform.Call("get_GameObject") as UnifiedObject;

            if (transformType?.FindField("ownerGameObject") != null)
            {
                return transform.GetField("ownerGameObject") as UnifiedObject;
            }

            return null;
        }

        /// <summary>
        /// Null when the type has no get_Name and the extension helper gives nothing; a get_Name
        /// returning null also gives null without trying the helper.
        /// </summary>
        private static string GetGameObjectName(UnifiedObject gameObject)
        {
            var t = gameObject.GetTypeDefinition();
            if (t?.FindMethod("get_Name") != null)
            {
                var nameObj = gameObject.Call("get_Name");
                return nameObj != null ? nameObj.ToString() : null;
            }

            // Fall back to offline.GameObjectExtension::getValidName(via.GameObject).
            var extensionName = TryCallGameObjectExtensionString("getValidName", gameObject);
            if (!string.IsNullOrEmpty(extensionName))
                return extensionName;

            return null;
        }

        private static string TryGetGameObjectFullPath(UnifiedObject gameObject)
        {
            return TryCallGameObjectExtensionString("getFullPath", gameObject);
        }

        /// <summary>
        /// Finds the type offline.GameObjectExtension in the type database on every call and
        /// invokes the named static method with the game object as its only argument. A missing
        /// type or method, any exception, or a null result all give null, the last because calling
        /// ToString on null throws and is caught.
        /// </summary>
        private static string TryCallGameObjectExtensionString(string methodName, UnifiedObject gameObject)
        {
            try
            {
                var tdb = TDB.Get();
                var extension = tdb?.FindType("offline.GameObjectExtension");
                if (extension == null)
                    return null;

                var method = extension.FindMethod(methodName);
                if (method == null)
                    return null;

                var result = method.Invoke(null, new object[] { gameObject });
                return result.ToString();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Strict accessory test: case-insensitive substring search for "accessory" or any entry of
        /// KnownAccessoryIds. For example "pl_Ac0012_mesh" lowercases to contain "ac0012" and
        /// matches. Null or empty input never matches.
        /// </summary>
        private static bool IsAccessoryObjectName(string name)
        {
            if (string.IsNullOrEmpty(name))
                return false;

            var lower = name.ToLowerInvariant();
            if (lower.Contains("accessory"))
                return true;

            foreach (var accessory in KnownAccessoryIds)
            {
                if (lower.Contains(accessory.ToLowerInvariant()))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Prefers the static via.GameObject destroy(via.GameObject) found in the type database and
        /// falls back to an instance destroy only when that overload is not found. All exceptions
        /// are swallowed, so callers cannot tell whether the object was actually destroyed.
        /// </summary>
        private static void DestroyGameObject(UnifiedObject gameObject)
        {
            try
            {
                var tdb = API.GetTDB();
                var gameObjectType = tdb?.FindType("via.GameObject");
                var destroyMethod = gameObjectType?.FindMethod("destroy(via.GameObject)");
                if (destroyMethod != null)
                {
                    destroyMethod.Invoke(null, new object[] { gameObject });
                    return;
                }

                var instanceType = gameObject.GetTypeDefinition();
                if (instanceType?.FindMethod("destroy") != null)
                    gameObject.Call("destroy");
            }
            catch
            {
            }
        }
    }
}
