/*
 * Moves a transform's local Y position along a sine wave around a center point, and the center
 * follows any movement that other code applies. Each Update measures how far the transform moved
 * since Update last wrote it and shifts the center by that amount. It then rewrites the position
 * as the center plus the sine offset. setTargetOffset changes the amplitude, and Update eases the
 * current amplitude toward the new value over the requested time.
 */
using UnityEngine;

namespace ValheimMod.Monobehaviours
{
	/// <summary>
	/// A script that offsets the Y coordinate of a transform in a sine wave pattern.
	/// </summary>
	class Bobbing : MonoBehaviour
	{
		public float cycleTime = 2.0f;
		public float maxOffset = 1.0f;

		private Vector3 centralPos;
		private Vector3 prevPos;

		private float elapsedTime;
		private float currentOffset;
		private float offsetTransitionSpeed;

		void Awake()
		{
			// The center starts at the local position the transform has at Awake.
			centralPos = transform.localPosition;
			prevPos = centralPos;
			currentOffset = maxOffset;
			// A random starting phase, so instances created together do not bob in step.
			elapsedTime = UnityEngine.Random.Range(0, cycleTime);
		}

		// Update is called once per frame
		void Update()
		{
			// Any difference from prevPos was made by something other than this script, so it is
			// added to the center rather than lost when the position is overwritten below.
			Vector3 deltaPos = transform.localPosition - prevPos;
			centralPos += deltaPos;

			if(currentOffset != maxOffset)
	        {
				currentOffset = Mathf.MoveTowards(currentOffset, maxOffset, offsetTransitionSpeed * Time.deltaTime);
			}

			elapsedTime += Time.deltaTime;
			// One full wave takes cycleTime seconds, with the offset swinging between
			// -currentOffset and +currentOffset; with cycleTime 2 and amplitude 1, the object is 1
			// unit up at 0.5 s.
			float offset = Mathf.Sin(elapsedTime * 2.0f * Mathf.PI / cycleTime) * currentOffset;
			transform.localPosition = centralPos + Vector3.up * offset;
			prevPos = transform.localPosition;
		}

		void OnDrawGizmosSelected()
		{
			Gizmos.color = Color.white;
			Gizmos.DrawLine(transform.position, transform.position + Vector3.up * maxOffset);
			Gizmos.DrawLine(transform.position, transform.position + Vector3.down * maxOffset);

			Gizmos.DrawWireSphere(transform.position + Vector3.up * maxOffset, maxOffset / 10f);
			Gizmos.DrawWireSphere(transform.position + Vector3.down * maxOffset, maxOffset / 10f);
		}

		public void setTargetOffset(float target, float transitionTime)
	    {
			if(target != maxOffset)
	        {
				// The speed is set so that the amplitude reaches the target in transitionTime
				// seconds: from current 1 to target 3 over 2 s gives 1 unit per second.
				offsetTransitionSpeed = Mathf.Abs(currentOffset - target) / transitionTime;
				maxOffset = target;
			}
		}
	}
}
