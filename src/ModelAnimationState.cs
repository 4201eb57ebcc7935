/*
 * Per-instance pose data for a Model, with relative and absolute bone matrices sized to its bone
 * count. Model.animate sets currentAnimation, applies the optional pose modifications (paired by
 * position with bone indexes) and clears the two subset lists, which stay paired entry for entry.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace SelroBex
{
	public class ModelAnimationState
	{
		public Matrix[]		absoluteBoneTransform;
		public Matrix[]		relativeBoneTransform;
		public int			currentAnimation;
		public Matrix[]		bonePoseModification = null;
		public int[]		bonePoseModificationIndex = null;
		public List<int>	subsetAnimationRootBone = new List<int>();
		public List<int>	subsetAnimation = new List<int>();

		public ModelAnimationState(int numBones)
		{
			absoluteBoneTransform = new Matrix[numBones];
			relativeBoneTransform = new Matrix[numBones];
		}

		public void addSubsetAnimation(int rootBone, int animation)
		{
			subsetAnimationRootBone.Add(rootBone);
			subsetAnimation.Add(animation);
		}

		/// <summary>
		/// Walks backward so RemoveAt does not shift entries not yet visited, and removes from both
		/// lists at the same index to keep them paired.
		/// </summary>
		public void removeAllSubsetAnimationsOfType(int animation)
		{
			for (int i = subsetAnimation.Count - 1; i >= 0; i--)
			{
				if (subsetAnimation[i] == animation)
				{
					subsetAnimation.RemoveAt(i);
					subsetAnimationRootBone.RemoveAt(i);
				}
			}
		}

		public void Dispose()
		{
			subsetAnimation.Clear();
			subsetAnimationRootBone.Clear();
		}
	}
}
