// Stand-in for the host game's vehicle (VehicleController) and the dropship that delivers it.
using Unity.Netcode;
using UnityEngine;

public class ItemDropship : NetworkBehaviour
{
    public Transform deliverVehiclePoint;
    public bool untetheredVehicle;
}

public class VehicleController : NetworkBehaviour
{
    public Rigidbody mainRigidbody;
    public bool magnetedToShip, hasBeenSpawned, grounded;
    public Transform magnetTarget;
    public float gasPedal, enginePower = 20f, groundCheckDistance = 1.5f;

    void Awake()
    {
        if (mainRigidbody == null) mainRigidbody = GetComponent<Rigidbody>();
    }

    void FixedUpdate()
    {
        if (!hasBeenSpawned)
        {
            // Hangs at the dropship's delivery point until the dropship lets go of it.
            ItemDropship ship = FindObjectOfType<ItemDropship>();
            if (ship == null || ship.deliverVehiclePoint == null) return;
            transform.position = ship.deliverVehiclePoint.position;
            transform.rotation = ship.deliverVehiclePoint.rotation;
            if (!ship.untetheredVehicle) return;
            hasBeenSpawned = true;
            mainRigidbody.isKinematic = false;
            return;
        }
        if (magnetedToShip)
        {
            if (magnetTarget != null) transform.SetPositionAndRotation(magnetTarget.position, magnetTarget.rotation);
            return;
        }
        grounded = Physics.Raycast(transform.position, Vector3.down, out RaycastHit hit, groundCheckDistance, EnemyAI.EnvironmentMask, QueryTriggerInteraction.Ignore);
        if (grounded && mainRigidbody != null && !mainRigidbody.isKinematic && gasPedal != 0f)
            mainRigidbody.AddForce(transform.forward * (enginePower * gasPedal), ForceMode.Acceleration);
    }
}
