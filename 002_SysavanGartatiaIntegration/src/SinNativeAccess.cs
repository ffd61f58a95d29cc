/*
 * Finds DotController's stack list, stack index field and server removal method by reflection
 * once, then counts or strips Blight and Poison stacks on a target's DotController. Prepare must
 * succeed first; until then the other two methods return 0. Both return how many of the two poison
 * kinds, 0 to 2, were found or removed, not how many stacks.
 */
using System;
using System.Collections;
using System.Reflection;
using RoR2;
using UnityEngine;

namespace Sysavan.Gartatia.Integration
{
    // Direct native DotController access for selective poison removal, with a fail-closed check.
    internal static class SinNativeAccess
    {
        private static FieldInfo stacks, index;
        private static MethodInfo remove;

        internal static bool Prepare(Type controllerType)
        {
            // All three members are cleared first, so a failed Prepare leaves the later calls
            // inert rather than half resolved.
            index = stacks = null; remove = null;
            FieldInfo listField = controllerType.GetField("dotStackList", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            // The list must be a generic IList, so its element type can be checked for a dotIndex
            // field.
            if (listField == null || !typeof(IList).IsAssignableFrom(listField.FieldType) || !listField.FieldType.IsGenericType) return false;
            FieldInfo indexField = listField.FieldType.GetGenericArguments()[0].GetField("dotIndex", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            // Only an overload taking a single int index is accepted, because RemovePoisonDots
            // passes the list position.
            MethodInfo method = controllerType.GetMethod("RemoveDotStackAtServer", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, new[] { typeof(int) }, null);
            if (indexField == null || indexField.FieldType != typeof(DotController.DotIndex)
                || method == null || method.ReturnType != typeof(void)) return false;
            stacks = listField; index = indexField; remove = method;
            return true;
        }

        internal static int CountPoisonTypes(CharacterBody target)
        {
            if (!target || stacks == null || index == null) return 0;
            DotController controller = DotController.FindDotController(target.gameObject);
            if (!controller || !(stacks.GetValue(controller) is IList values)) return 0;
            bool blight = false, poison = false;
            foreach (object value in values)
            {
                if (value == null) continue;
                DotController.DotIndex type = (DotController.DotIndex)index.GetValue(value);
                blight |= type == DotController.DotIndex.Blight;
                poison |= type == DotController.DotIndex.Poison;
            }
            // Several stacks of one kind count once, so a target with three Poison stacks and one
            // Blight stack gives 2.
            return (blight ? 1 : 0) + (poison ? 1 : 0);
        }

        internal static int RemovePoisonDots(CharacterBody target)
        {
            if (!target || stacks == null || index == null || remove == null) return 0;
            DotController controller = DotController.FindDotController(target.gameObject);
            if (!controller || !(stacks.GetValue(controller) is IList values)) return 0;
            bool blight = false, poison = false;
            // Walking backward means removing index i never shifts the lower indices still to be
            // visited.
            for (int i = values.Count - 1; i >= 0; i--)
            {
                // A removal may shrink the list by more than one, so an index past the new end is
                // skipped.
                if (i >= values.Count || values[i] == null) continue;
                DotController.DotIndex type = (DotController.DotIndex)index.GetValue(values[i]);
                if (type != DotController.DotIndex.Blight && type != DotController.DotIndex.Poison) continue;
                int before = values.Count;
                try
                {
                    remove.Invoke(controller, new object[] { i });
                    // The native call is trusted only if the list actually shrank; otherwise it is
                    // treated as a failure.
                    if (values.Count >= before) throw new InvalidOperationException("Native poison removal did not confirm a removal");
                }
                catch (Exception error) when (EffectFailure.Recoverable(error))
                {
                    EffectFailure.Reject("selective poison removal", error);
                    // After a failure EffectFailure.Recoverable accepts, the error is reported and
                    // no more removals are tried; kinds removed before that still count in the
                    // result.
                    break;
                }
                if (type == DotController.DotIndex.Blight) blight = true;
                else poison = true;
            }
            return (blight ? 1 : 0) + (poison ? 1 : 0);
        }
    }
}
