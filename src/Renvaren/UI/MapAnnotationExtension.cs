/*
 * Extension methods that keep a caller-owned HashSet of selected map annotations. A
 * MapAnnotationCluster counts as the group of its members: these methods add and remove only the
 * members, never the cluster object. Toggle, select and deselect change the set.
 * IsAnnotationSelected reads the set and also copies UIElement references onto the selected
 * entries.
 */
using System;
using System.Collections.Generic;

namespace Renvaren.UI
{
	public static class MapAnnotationExtension
	{
		public static void ToggleSelection(this MapAnnotation annotation, HashSet<MapAnnotation> selectedAnnotations)
		{
			if (annotation is MapAnnotationCluster cluster)
			{
				// Removing first shows whether any member was selected. If even one was, the whole
				// cluster ends deselected; only when none were are all members added. For example,
				// a cluster of three with one selected ends with none selected.
				var dirty = false;
				foreach (var a in cluster.Annotations)
					dirty |= selectedAnnotations.Remove(a);

				if (!dirty)
				{
					foreach (var a in cluster.Annotations)
						selectedAnnotations.Add(a);
				}
			}
			else if (!selectedAnnotations.Remove(annotation))
				selectedAnnotations.Add(annotation);
		}
		public static void SelectAnnotation(this MapAnnotation annotation, HashSet<MapAnnotation> selectedAnnotations)
		{
			if (annotation is MapAnnotationCluster cluster)
			{
				foreach (var a in cluster.Annotations)
				{
					if (!selectedAnnotations.Contains(a))
						selectedAnnotations.Add(a);
				}
			}
			else if (!selectedAnnotations.Contains(annotation))
				selectedAnnotations.Add(annotation);
		}
		public static void DeselectAnnotation(this MapAnnotation annotation, HashSet<MapAnnotation> selectedAnnotations)
		{
			if (annotation is MapAnnotationCluster cluster)
			{
				foreach (var a in cluster.Annotations)
					selectedAnnotations.Remove(a);
			}
			else
				selectedAnnotations.Remove(annotation);
		}
		public static bool IsAnnotationSelected(this MapAnnotation annotation, HashSet<MapAnnotation> selectedAnnotations, out bool partially)
		{
			partially = false;
			if (annotation is MapAnnotationCluster cluster)
			{
				var has = false;
				foreach (var a in cluster.Annotations)
				{
					if (selectedAnnotations.Contains(a))
					{
						// Each selected member takes the cluster's UIElement, since the cluster is
						// what is drawn for them.
						a.UIElement = cluster.UIElement;
						has = true;
					}
					else
						partially = true;
				}
				// When no member is selected the cluster reports false and not partial, even
				// though every member was missing.
				if (!has)
					partially = false;
				return has;
			}

			// TryGetValue returns the instance held in the set, which can be a different object
			// that compares equal. The UIElement is therefore copied onto that stored instance.
			if (selectedAnnotations.TryGetValue(annotation, out var storedAnnotation))
			{
				storedAnnotation.UIElement = annotation.UIElement;
				return true;
			}

			return false;
		}
	}
}
