// The mech's root node: throttle, turning, jumping and gravity, standing on the ground under it.
using UnityEngine;

public class MovementNode : MonoBehaviour
{
    const float gravity = 9.81f;
    const float stepHeight = 2f;

    public Mech user;
    public float speedTarget;
    public bool constantThrottle;
    public float acceleration;
    public float deceleration;
    public float topForwardSpeed;
    public float topBackwardSpeed;
    public float speedForward;
    public float speedBackward;
    public bool leftNeed;
    public bool rightNeed;
    public float maxTurningSpeed;
    public float turningAcceleration;
    public float turningDeceleration;
    public float turningDampenByForwardSpeedRatio;
    public float turningSpeed_L;
    public float turningSpeed_R;
    public bool airborne;
    public float speedVertical;
    public Vector3 slopeNormal = Vector3.up;
    public Transform slopeDir;

    public float speed
    {
        // Signed speed: Update never leaves speedForward and speedBackward both positive, so at
        // most one of them counts.
        get { return speedForward - speedBackward; }
    }

    public float absoluteSpeed
    {
        get { return Mathf.Abs(speed); }
    }

    public float absoluteSpeedNormalized
    {
        // Backward speed is also measured against topForwardSpeed, and the result is clamped to
        // 0–1. A non-positive topForwardSpeed gives 0 rather than a division.
        get { return topForwardSpeed > 0 ? Mathf.Clamp01(absoluteSpeed / topForwardSpeed) : 0; }
    }

    public float absoluteTurningSpeed
    {
        get { return Mathf.Abs(turningSpeed_R - turningSpeed_L); }
    }

    public float nodeDirection
    {
        get { return transform.eulerAngles.y; }
    }

    public bool allMovementNeed
    {
        // Setter only. Passing false also clears the throttle target, while passing true keeps it.
        set
        {
            leftNeed = value;
            rightNeed = value;
            if (!value)
            {
                speedTarget = 0;
            }
        }
    }

    void Awake()
    {
        // A child whose rotation Update recomputes each frame as forward laid onto the ground
        // plane; grounded movement follows its forward.
        slopeDir = new GameObject("Slope dir").transform;
        slopeDir.SetParent(transform, false);
    }

    public void TeleportToPosition(Vector3 position)
    {
        transform.position = position;
    }

    void Update()
    {
        float dt = Time.deltaTime;
        float s = speed;
        bool powered = user.power;
        // An unpowered mech aims for 0. The clamp bounds are taken as given, so speedTarget 30
        // with topForwardSpeed 20 gives 20.
        float target = powered ? Mathf.Clamp(speedTarget, topBackwardSpeed, topForwardSpeed) : 0;
        // The rate is acceleration only when the target lies farther from zero on the same side
        // (or s is 0). For s=5 and target=-3 the product is negative, so the mech decelerates
        // through zero instead.
        bool speedingUp = Mathf.Abs(target) > Mathf.Abs(s) && target * s >= 0;
        s = Mathf.MoveTowards(s, target, (speedingUp ? acceleration : deceleration) * dt);
        // speedForward and speedBackward are stored before the networked stop below, so that
        // zeroing changes only this frame's position step and not the reported speed.
        speedForward = Mathf.Max(s, 0);
        speedBackward = Mathf.Max(-s, 0);
        // A copy stopping is moved by its pilot's positions only, so it comes to rest where they end
        if (target == 0 && user.controlMode == Mech.ControlMode.Networked) s = 0;

        // Turning top speed shrinks with speed. For maxTurningSpeed 60 and ratio 0.5, it is 60 at
        // a stand and 30 at full speed.
        float turnTop = maxTurningSpeed * (1 - turningDampenByForwardSpeedRatio * absoluteSpeedNormalized);
        bool left = leftNeed && powered, right = rightNeed && powered;
        turningSpeed_L = Mathf.MoveTowards(turningSpeed_L, left ? turnTop : 0, (left ? turningAcceleration : turningDeceleration) * dt);
        turningSpeed_R = Mathf.MoveTowards(turningSpeed_R, right ? turnTop : 0, (right ? turningAcceleration : turningDeceleration) * dt);
        // The net yaw is right minus left, in degrees per second times dt, so equal left and right
        // speeds cancel.
        transform.Rotate(0, (turningSpeed_R - turningSpeed_L) * dt, 0);

        // On the ground the step follows the slope-aligned forward; in the air it follows the
        // node's own forward.
        Vector3 to = transform.position + (airborne ? transform.forward : slopeDir.forward) * s * dt;
        RaycastHit hit;
        if (airborne)
        {
            speedVertical -= gravity * dt;
            to.y += speedVertical * dt;
            // Landing is tested only while falling. The ray starts stepHeight above the target
            // point and is stepHeight long, so it finds ground from the target point up to 2 units
            // above it.
            if (speedVertical <= 0 && Physics.Raycast(to + Vector3.up * stepHeight, Vector3.down, out hit, stepHeight, Main.layer_noWalknoDamage))
            {
                to = hit.point;
                slopeNormal = hit.normal;
                airborne = false;
                speedVertical = 0;
            }
        }
        else if (Physics.Raycast(to + Vector3.up * stepHeight, Vector3.down, out hit, stepHeight * 2, Main.layer_noWalknoDamage))
        {
            // On the ground the ray is twice stepHeight long, so the node follows rises and drops
            // of up to 2 units. Anything lower than that makes it airborne.
            to = hit.point;
            slopeNormal = hit.normal;
        }
        else
        {
            // speedVertical is left as it is, which is 0 after a landing, so a walk off an edge
            // starts falling from rest.
            airborne = true;
        }
        transform.position = to;
        // Laying transform.forward onto the ground plane keeps slopeDir pointing the same way
        // horizontally while tilting it with the slope.
        slopeDir.rotation = Quaternion.LookRotation(Vector3.ProjectOnPlane(transform.forward, slopeNormal), slopeNormal);
    }
}
