/*
 * Integer stepper UI held in the range 0 to maxValue. The buttons step it by one, and while the
 * pointer is held down on this object, horizontal mouse movement adds or removes steps each frame.
 * Each change accepted through numValue notifies subscribers and refreshes the label, while
 * numValueRaw only sets the value and the label.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

public class NumericSlider : MonoBehaviour, IPointerDownHandler, IPointerUpHandler {
	public int maxValue = 32;
	public delegate void MultiDelegate();
	public MultiDelegate IncreaseDelegate, DecreaseDelegate, EitherChangeDelegate;
	private int _numValue = 0;
	public int numValue {
		get {
			return _numValue;
		}
		set {
			// Unchanged values and values outside 0 to maxValue are silently rejected. On
			// acceptance, EitherChangeDelegate runs before the directional delegate, and the label
			// is updated last.
			if (value != _numValue && value <= maxValue && value >= 0) {
				int oldValue = _numValue;

				_numValue = value;

				if (EitherChangeDelegate != null) {
					EitherChangeDelegate();
				}

				

				if (IncreaseDelegate != null) {
					if (_numValue > oldValue) {
						IncreaseDelegate (); //increment delegate
					}
				}
				if (DecreaseDelegate != null) {
					if (_numValue < oldValue) {
						DecreaseDelegate (); //decrement delegate
					}
				}
				if (valueLabel != null) {
					valueLabel.text = _numValue.ToString ();
				}
			}
		}
	}
	/// <summary>
	/// Skips both the range check and the delegates, so the value can end up outside 0 to maxValue.
	/// </summary>
	public int numValueRaw {
		get {
			return _numValue;
		}
		set {
			if (value != _numValue) {
				_numValue = value;
				if (valueLabel != null) {
					valueLabel.text = _numValue.ToString ();
				}
			}
		}
	}
	public Text valueLabel;
	public Button decrease, increase;

	private Vector3 _oldMousePosition;
	private bool _dragging = false;


	void Start () {
		if (decrease != null) {
			decrease.onClick.RemoveAllListeners ();
			decrease.onClick.AddListener (Decrease);
		}
		if (increase != null) {
			increase.onClick.RemoveAllListeners ();
			increase.onClick.AddListener (Increase);
		}

		if (valueLabel != null) {
			valueLabel.text = _numValue.ToString ();
		}
	}	

	void Update () {
		if (_dragging) {
			// A quarter step per pixel, rounded away from zero, so any movement moves at least one
			// step: +6 px gives 1.5 and then 2, and -1 px gives -0.25 and then -1.
			float val = (Input.mousePosition - _oldMousePosition).x * 0.25f;
			int castVal = 0;

			if(val > 0) {
				castVal = Mathf.CeilToInt(val);
			}
			else if(val < 0) {
				castVal = -Mathf.CeilToInt(Mathf.Abs(val));
			}

			// Clamping the change to the range -numValue to maxValue - numValue keeps the sum in
			// range, so the setter never rejects it.
			castVal = Mathf.Clamp(castVal, -numValue, maxValue - numValue);
			numValue += castVal;
		}
		// Recorded every frame, whether dragging or not, so the first drag frame measures only
		// that frame's movement.
		_oldMousePosition = Input.mousePosition;
	}

	public void OnPointerDown (PointerEventData eventData) {
		_dragging = true;
	}
    public void OnPointerUp(PointerEventData eventData) {
		_dragging = false;
	}

	public void Increase () {
		if (numValue < maxValue) {
			numValue++;
		}
	}
	public void Decrease () {
		if (numValue > 0) {
			numValue--;
		}
	}
}
