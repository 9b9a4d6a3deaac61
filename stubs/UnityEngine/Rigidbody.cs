// Stand-in for the engine's Rigidbody: a body's motion state; the owning game code integrates it (the stand-in has no physics step).
namespace UnityEngine
{
    public enum RigidbodyConstraints { None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64, FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126 }

    public partial class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public float mass { get; set; } = 1f;
        public Vector3 linearVelocity { get; set; }
        public Vector3 velocity { get => linearVelocity; set => linearVelocity = value; }
        public Vector3 angularVelocity { get; set; }
        public RigidbodyConstraints constraints { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public void MovePosition(Vector3 position) => transform.position = position;
        public void MoveRotation(Quaternion rot) => transform.rotation = rot;
        /// <summary>
        /// Velocity changes at once by force / mass × fixedDeltaTime here, whereas Unity applies an
        /// added force during the next physics step.
        /// </summary>
        public void AddForce(Vector3 force) { if (!isKinematic && mass > 0f) linearVelocity += force / mass * Time.fixedDeltaTime; }
        public void WakeUp() { }
        public void Sleep() { linearVelocity = Vector3.zero; angularVelocity = Vector3.zero; }
    }
}
