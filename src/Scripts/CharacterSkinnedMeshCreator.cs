/*
 * Queues requests to put a skin prefab's mesh and texture onto a character's skinned renderer, and
 * works through them one at a time across repeated Update calls. On the first Update for the head
 * operation it starts an async Resources load and records the character's transforms under "Bip01"
 * depth-first. On a later Update, once the load is done, it matches the prefab renderer's bones to
 * those transforms by name and writes the bones, mesh and texture onto the target's renderer. The
 * static fields hold the progress of the head operation only. Operations with a cleared target are
 * dropped when they reach the front.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Client
{
    internal static class CharacterSkinnedMeshCreator
    {
        /// <summary>
        /// Capacity of the skeleton snapshot: the hierarchy under Bip01 may hold at most this many
        /// transforms, or AddBonesRecursively writes past the fixed array and throws.
        /// </summary>
        private const int BoneCount = 100;
        /// <summary>
        /// Pending operations; while createInProgress is true, the static progress fields belong to
        /// the entry at index 0.
        /// </summary>
        private static readonly List<SkinnedMeshCreateOperation> OperationQueue = new List<SkinnedMeshCreateOperation>();
        private static readonly Transform[] CharacterBones = new Transform[BoneCount];
        private static readonly int[] BoneIndexes = new int[BoneCount];
        /// <summary>
        /// Unique matched character bones for the current skin, in order of first appearance in the
        /// prefab's bone list; this order becomes the target renderer's bones array.
        /// </summary>
        private static readonly List<InitBone> AddedBones = new List<InitBone>(BoneCount);

        private static ResourceRequest resourceRequest;
        private static Mesh skinMesh;
        private static Texture skinTexture;

        private static bool createInProgress;
        /// <summary>
        /// Number of CharacterBones slots filled for the current operation; only these are
        /// searched, so stale entries from a larger earlier skeleton are ignored.
        /// </summary>
        private static int initBoneCount;

        /// <summary>
        /// Points an existing operation at a new skin; the same skin name returns at once. If the
        /// operation is still queued it keeps its place, and if it is the head mid-load its
        /// progress is dropped so the next Update restarts with the new name. If it already
        /// finished and left the queue, it is appended again.
        /// </summary>
        internal static void RequestReplace(ISkinnedMeshCreateOperation iOperation, string skinName, bool setActiveOnComplete = true)
        {
            var operation = (SkinnedMeshCreateOperation)iOperation;
            if (operation.skinName == skinName)
                return;
            operation.skinName = skinName;
            operation.setActiveOnComplete = setActiveOnComplete;

            for (int i = 0; i < OperationQueue.Count; i++)
            {
                if (ReferenceEquals(OperationQueue[i], iOperation))
                {
                    if (i == 0 && createInProgress)
                        ResetCurrentOperationProgress();

                    return;
                }
            }
            OperationQueue.Add(operation);
        }

        /// <summary>
        /// Always appends a new operation, even for a target already queued; the returned handle is
        /// what RequestReplace and Destroy expect.
        /// </summary>
        internal static ISkinnedMeshCreateOperation RequestCreate(Transform targetTransform, string skinName, bool setActiveOnComplete = true)
        {
            var operation = new SkinnedMeshCreateOperation {skinName = skinName, targetTransform = targetTransform, setActiveOnComplete = setActiveOnComplete};
            OperationQueue.Add(operation);
            return operation;
        }

        /// <summary>
        /// Clearing the target marks the operation dead. Update removes it when it reaches the
        /// front and abandons it if it was mid-load, the same as Cancel.
        /// </summary>
        internal static void Destroy(ISkinnedMeshCreateOperation iOperation)
        {
            ((SkinnedMeshCreateOperation)iOperation).targetTransform = null;
        }

        private static void ResetCurrentOperationProgress()
        {
            // The pending ResourceRequest is dropped, not awaited; the next Update starts a fresh
            // load for whatever is then at the head.
            createInProgress = false;
            resourceRequest = null;
        }

        internal static void Update()
        {
            SkinnedMeshCreateOperation operation;
            // Pops dead operations off the front until a live one is found or the queue is empty.
            while (true)
            {
                if (OperationQueue.Count == 0)
                    return;
                operation = OperationQueue[0];
                if (operation.targetTransform != null)
                    break;
                if (createInProgress)
                    ResetCurrentOperationProgress();
                OperationQueue.RemoveAt(0);
            }

            // Phase one: start the load and snapshot the skeleton, then return; the load result is
            // checked on a later call.
            if (!createInProgress)
            {
                createInProgress = true;
                AddedBones.Clear();
                initBoneCount = 0;
                // For example, skin "Knight" loads "Prefabs/Skins/Knight".
                resourceRequest = Resources.LoadAsync<GameObject>("Prefabs/Skins/" + operation.skinName);
                // Find without a slash looks at direct children only, so the target needs a child
                // named exactly "Bip01" or the recursion dereferences null.
                AddBonesRecursively(operation.targetTransform.Find("Bip01"), ref initBoneCount);
            }
            else if (resourceRequest.isDone)
            {
                var skinObject = (GameObject)resourceRequest.asset;
                // When the asset is missing, the operation is removed without touching the
                // target's renderer.
                if (!skinObject)
                {
                    Debug.LogWarning("Skin gameObject doesn't found; " + operation.skinName);
                    OperationQueue.RemoveAt(0);
                    ResetCurrentOperationProgress();
                    return;
                }
                // Must run before CreateRendererObject, which reads AddedBones, skinMesh and
                // skinTexture filled here.
                ProcessMeshData(skinObject.transform.GetComponentInChildren<SkinnedMeshRenderer>());
                CreateRendererObject(operation);
                OperationQueue.RemoveAt(0);
                ResetCurrentOperationProgress();
            }
        }

        /// <summary>
        /// Pre-order walk: the parent goes first, then each child subtree in order. Bip01 with
        /// children A (child A1) and B gives [Bip01, A, A1, B] and leaves index at 4.
        /// </summary>
        private static void AddBonesRecursively(Transform boneTransform, ref int index)
        {
            CharacterBones[index++] = boneTransform;
            var count = boneTransform.childCount;
            for (int i = 0; i < count; i++)
                AddBonesRecursively(boneTransform.GetChild(i), ref index);
        }

        /// <summary>
        /// For each prefab bone it checks AddedBones by hash and then name. If there is no entry,
        /// it takes the first snapshot transform with the same name and appends it. Repeated names
        /// in the prefab list therefore share one entry, and BoneIndexes[i] records that entry's
        /// position for prefab bone i.
        /// </summary>
        private static void ProcessMeshData(SkinnedMeshRenderer skinnedMeshRenderer)
        {
            skinMesh = skinnedMeshRenderer.sharedMesh;
            skinTexture = skinnedMeshRenderer.sharedMaterial.mainTexture;
            var bones = skinnedMeshRenderer.bones;
            for (int i = 0; i < bones.Length; i++)
            {
                var skinBone = bones[i];
                var boneName = skinBone.name;
                var skinBoneNameHashCode = boneName.GetHashCode();
                var alreadyAdded = false;
                for (int j = 0, endJ = AddedBones.Count; j < endJ; ++j)
                {
                    var ab = AddedBones[j];
                    // The hash only filters cheaply; equal hashes still require equal names.
                    if (ab.nameHash == skinBoneNameHashCode && ab.name == boneName)
                    {
                        BoneIndexes[i] = j;
                        alreadyAdded = true;
                        break;
                    }
                }
                if (alreadyAdded)
                    continue;
                for (int j = 0; j < initBoneCount; ++j)
                {
                    var characterBone = CharacterBones[j];
                    if (characterBone.name == boneName)
                    {
                        AddedBones.Add(new InitBone {name = boneName, nameHash = skinBoneNameHashCode, characterBone = characterBone});
                        break;
                    }
                }
                BoneIndexes[i] = AddedBones.Count - 1;
            }
        }

        /// <summary>
        /// Writes to the first SkinnedMeshRenderer that GetComponentInChildren finds, which can be
        /// on the target itself.
        /// </summary>
        private static void CreateRendererObject(SkinnedMeshCreateOperation operation)
        {
            var targetTransform = operation.targetTransform;
            var targetSkinnedMeshRenderer = targetTransform.GetComponentInChildren<SkinnedMeshRenderer>();
            targetSkinnedMeshRenderer.bones = (from ab in AddedBones select ab.characterBone).ToArray();
            targetSkinnedMeshRenderer.sharedMesh = skinMesh;
            // Reading .material gives this renderer its own material instance, so the texture
            // change does not reach other renderers sharing the original material.
            targetSkinnedMeshRenderer.material.mainTexture = skinTexture;
            // The renderer is only ever switched on here; with the flag false its enabled state is
            // left as it was.
            if (operation.setActiveOnComplete)
                targetSkinnedMeshRenderer.enabled = true;
        }

        /// <summary>
        /// Callers only get Cancel through this handle, while the queue reads the concrete fields.
        /// </summary>
        internal interface ISkinnedMeshCreateOperation
        {
            void Cancel();
        }

        private sealed class SkinnedMeshCreateOperation : ISkinnedMeshCreateOperation
        {
            public void Cancel()
            {
                targetTransform = null;
            }

            internal string skinName;
            internal Transform targetTransform;
            internal bool setActiveOnComplete;
        }

        /// <summary>
        /// Cached match between a prefab bone name and the character transform chosen for it.
        /// </summary>
        private struct InitBone
        {
            internal string name;
            internal int nameHash;
            internal Transform characterBone;
        }
    }
}
