/*
 * Marker components tying an endless-mode diver to its level slot, spawn root, summon timer and
 * rig, so other code can find and tear down related objects.
 */
using UnityEngine;

namespace Bralarel.WelveRel
{
	public sealed class EndlessDiverLevel : MonoBehaviour
	{
		public DEN_HadalDiver Diver;
		public GameObject SpawnRoot;
		public UT_Timer SummonTimer;
		public bool Entered;
		public bool UsesEntranceRig;
		public int Slot;

		private void OnDestroy()
		{
			// Destroying the level marker also destroys its diver's whole object.
			if (Diver != null)
				Destroy(Diver.gameObject);
		}
	}

	public sealed class EndlessDiverInstance : MonoBehaviour
	{
		public EndlessDiverLevel Level;
		public DiverSummonRig Rig;
		public bool Exiting;
	}

	public sealed class DiverSummonRig : MonoBehaviour
	{
		public GameObject SpawnRoot;
		public UT_Timer SummonTimer;
		public DEN_HadalDiver Diver;
		public M_Level Level;
		public bool Configured;
	}
}
