using UnityEngine;

/*
    A replacement for the built-in Animation class playback, with animation blending capability.
*/
public class CustomAnimator
{
	public Mech owner;
    
    // Convenient state management
	public enum State
	{
		Motion,
		FallenForward,
		GetUpForward,
		FallenBackward,
		GetUpBackward,
		Collapsed
	}

    // Used for movement vs nonmovement animation blending. Defaults to the walk animation.
	private AnimationState _lastStateBeforeFullStop;
	/// <summary>
	/// Lazily falls back to the owner's walk state the first time it is read. It stays null while
	/// owner or animComp is missing.
	/// </summary>
	public AnimationState lastStateBeforeFullStop
	{
		get
		{
			if ( _lastStateBeforeFullStop == null && owner != null && animComp != null )
			{
				_lastStateBeforeFullStop = animComp[owner.anim_Walk.name];
			}
			return _lastStateBeforeFullStop;
		}
		set
		{
			_lastStateBeforeFullStop = value;
		}
	}

    // Internal initial state
    private State _state;

    /// <summary>
    /// Setting the same state again leaves the timers and turnInPlace untouched; they reset only on
    /// an actual change.
    /// </summary>
    public State state
    {
        get
        {
            return _state;
        }
        set
        {
            // If our state changed, reset our local normalized time and timers
            if (value != _state)
            {
                normalizedTime = 0;
                customTimer = 0;
                turnInPlace = false;

                // Also, if we have an owner mech, we gotta state change the mech too.
                if (owner != null)
                {
                    // The mech's state only advances along Motion to Fallen to GetUp to Motion.
                    // Any other current mech state is left as it is.
                    switch (value)
                    {
                        case State.FallenForward:
                        case State.FallenBackward:
                            // Our up body state is also changed here.
                            if (owner.state == Mech.State.Motion)
                            {
                                owner.state = Mech.State.Fallen;
                            }
                            break;
                        case State.GetUpForward:
                        case State.GetUpBackward:
                            // Our up body state is also changed here.
                            if (owner.state == Mech.State.Fallen)
                            {
                                owner.state = Mech.State.GetUp;
                            }
                            break;
                        case State.Motion:
                            // Our up body state is also changed here.
                            if (owner.state == Mech.State.GetUp)
                            {
                                owner.state = Mech.State.Motion;
                            }

                            // Order matters: clearing isMoving sets customTimer to 1, and the
                            // resets below then put it back to 0.
                            isMoving = false;
                            normalizedTime = 0;
                            customTimer = 0;
                            speed = 0;
                            break;
                    }
                }
                
            }
            _state = value;
        }
    }

    private bool _startMovement;
    public bool isMoving
    {
        get
        {
            return _startMovement;
        }
        set
        {
            if (value != _startMovement)
            {

                // Starting to move begins a quarter of the way into the cycle. Stopping primes
                // customTimer at 1 for the stop blend.
                if (value == true)
                {
                    // Jump right into it if we are beginning walking
                    normalizedTime = 0.25f;
                    customTimer = 0;
                }
                else
                {
                    // Reset the timer if we are starting a stop command
                    customTimer = 1f;
                }
                
            }
            
            _startMovement = value;
        }
    }

    //The Animation component containing our state and clips.
    public Animation animComp;

    // How fast we should move through the current animation
    public float speed = 1f;

    // Straight normalized time value
    public float normalizedTime = 0;

    // For transition Blends
    public float speedMult = 0;
    public float customTimer = 0;
    public float fallenBlend = 0;

    public bool turnInPlace = false;
    
    public void Update()
    {
        // Update the base normalized time
        normalizedTime += (speed * Time.deltaTime);
        // Wraps the time into 0..1, so 0.9 plus a 0.2 step gives 0.1 rather than 1.1.
        normalizedTime = Mathf.Repeat(normalizedTime, 1f);

        // Control blend weight for fallen-at-begining vs fallen-at-end
        if (owner != null)
        {
                switch (owner.state)
                {
                    case Mech.State.Fallen:
                        // Rises at 1 per second, so a full fallen blend takes one second from 0.
                        fallenBlend = Mathf.MoveTowards(fallenBlend, 1f, Time.deltaTime);
                        break;
                    case Mech.State.GetUp:
                        // The clamp keeps the blend within 0..1, and it holds at 1 until
                        // customTimer reaches 0.75.
                        fallenBlend = 1f - Mathf.Clamp01(Main.Remap(customTimer, 0.75f, 1f, 0f, 1f));
                        break;
                    default:
                        fallenBlend = 0f;
                        break;
                }
        }
    }

    /// <summary>
    /// Leaves the weight as the state last had it. Simple forces it to 1.
    /// </summary>
    public void PlaySimple(AnimationState a, float normalizedTime)
    {
        // Play back the animation
        a.normalizedTime = normalizedTime;
        a.enabled = true;
        // States are enabled only for the Sample call, so nothing advances between frames. Time is
        // driven entirely by the values passed in.
        this.animComp.Sample();
        a.enabled = false;
    }
    /// <summary>
    /// The weights always sum to 1: weight 0 shows only a, weight 1 only b. Both clips share one
    /// normalized time.
    /// </summary>
    public void StraightBlend(AnimationState a, AnimationState b, float weight, float normalizedTime)
    {
        // Play back animations with standard time values
        a.normalizedTime = normalizedTime;
        a.enabled = true;
        a.weight = 1f - weight;

        b.normalizedTime = normalizedTime;
        b.enabled = true;
        b.weight = weight;
        this.animComp.Sample();
        a.enabled = false;
        b.enabled = false;
    }

    /// <summary>
    /// Same blend as StraightBlend, but each clip gets its own time, so clips out of phase can be
    /// mixed.
    /// </summary>
    public void StraightBlend_DoubleTime(AnimationState a, AnimationState b, float weight, float normalizedTimeA, float normalizedTimeB)
    {
        // Play back animation a
        a.normalizedTime = normalizedTimeA;
        a.enabled = true;
        a.weight = 1f - weight;

        // Play back b
        b.normalizedTime = normalizedTimeB;
        b.enabled = true;
        b.weight = weight;
        this.animComp.Sample();
        a.enabled = false;
        b.enabled = false;
    }

    /// <summary>
    /// Samples b alone at the given weight. No other state is enabled for this call.
    /// </summary>
    public void StraightBlend(AnimationState b, float weight, float normalizedTime)
    {
        // Play back animations with standard time values
        b.normalizedTime = normalizedTime;
        b.enabled = true;
        b.weight = weight;
        this.animComp.Sample();
        b.enabled = false;
    }

    /*
     * One off playback for single animations. 
     * Arguments
     *      a: AnimationState object for this animation
     *      normalizedTime: the normalized time to play back at (0-1)
     * Returns
     *      none
     * Modifies
     *      visually modifies the current state of the mech's bones, but does not set any variables
     */
    public void Simple(AnimationState a, float normalizedTime)
    {
        // Play back the animation
        a.normalizedTime = normalizedTime;
        a.enabled = true;
        a.weight = 1f;
        this.animComp.Sample();
        a.enabled = false;
    }
}
