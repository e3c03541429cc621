/*
 * Holds a box whose child rigidbody stays kinematic until Explode makes it dynamic. Explode then
 * blasts the box away from a marker point, spawns particles and plays this object's sound.
 */
using UnityEngine;

namespace Multiplayer.Minigames.BoxBomber
{
    public class Box : MonoBehaviour
    {

        [SerializeField] private GameObject metalPlate;
        [SerializeField] private GameObject box; // Box itself
        [SerializeField] private GameObject explosionPoint; // from where the object should fly
        [SerializeField] private GameObject explosionParticles; // Explosion particles
        private Rigidbody boxRb;

        /// <summary>
        /// Awake caches the rigidbody, so it is ready before Start and Explode use it.
        /// </summary>
        private void Awake()
        {
            boxRb = box.GetComponent<Rigidbody>(); // get rigidbody
        }

        void Start()
        {
            boxRb.isKinematic = true; // not affected by anything
        }

        void Update()
        {

        }

        public void Explode()
        {
            boxRb.isKinematic = false;
            // Applies an impulse of 1000 from the explosion point, with radius 10 and no upward
            // modifier. The rigidbody sits on the box child, not on this object.
            boxRb.AddExplosionForce(1000, explosionPoint.transform.position, 10, 0, ForceMode.Impulse);
            Instantiate(explosionParticles, box.transform.position, Quaternion.identity); // instantiate explosion particles
            GetComponent<AudioSource>().Play();
        }

    }
}
