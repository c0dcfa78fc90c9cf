using UnityEngine;

namespace Client.MonoBehaviours.Tutorial
{
    /// <summary>
    /// The tutorial scene's objects that TutorialManager drives: the train and its wagons, the bus, the barrels, the animated
    /// vehicles, the markers and collisions it switches on and off.
    /// </summary>
    public class TutorialObjectCollection : MonoBehaviour
    {
        public Animator trainAnimator;
        public GameObject[] trainWagons;
        public WagonsChecker trainChecker;
        public Animator[] railwayGateAnimators;

        public Animator busAnimator;
        public WagonsChecker busCollisionChecker;

        public GameObject externalCollision;
        public GameObject marker;
        public GameObject barrelsMarker;
        public GameObject grenadeRoomMarker;

        public BulletReceiver barrelsBulletReceiver;
        public Animator barrelsExplosionAnimator;
        public GameObject barrelsCollision;
        public GameObject truckCollision;

        public Animator[] animatedVehicles;
        public GameObject[] vehicleDust;
        public GameObject finishHelicopter;
    }
}
