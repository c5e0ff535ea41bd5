using UnityEngine;

//to be added to any AudioSource with a clip
public class AudioTool : MonoBehaviour
{
	/// <summary>
	/// FadeOut lowers the volume linearly with playback; BeginningEndClickRemove ramps it at both
	/// ends of the clip.
	/// </summary>
	public Feature feature = Feature.FadeOut;
	public AudioSource audToModify = null; //grab this but save a copy of the volume at start - fms for example are now proper transients that shouldn't fade before they can finish

	float intendedVolume = 0;

	void Start()
	{

	}

	void Update()
	{
		switch (feature)
		{
			case Feature.FadeOut:
				if (audToModify != null)
				{
					if (audToModify.isPlaying)
					{
						// Playback position sets the volume. Halfway through a 4 s clip (time 2)
						// gives half of intendedVolume.
						audToModify.volume = intendedVolume * (1 - (audToModify.time / audToModify.clip.length));
					}
				}
				break;
			case Feature.BeginningEndClickRemove:
				// One sixty-fourth of the normalized clip time, used for both the fade-in and the
				// fade-out.
				float match = 0.015625f;
				if (audToModify != null)
				{
					if (audToModify.isPlaying)
					{
						// Dividing by 99% of the length makes t reach 1 just before the clip ends,
						// so the fade-out finishes before playback stops.
						float t = Mathf.Clamp01(audToModify.time / (audToModify.clip.length * 0.99f));
						audToModify.volume = intendedVolume * Mathf.Min(Main.Remap(t, 0, match, 0, 1), Main.Remap(t, 1-match, 1, 1, 0));
					}
				}
				break;
		}
	}

	public static AudioTool AddNew(AudioSource aso, Feature feat)
	{
		AudioTool newTool = null;

		if (aso != null)
		{
			if (aso.clip != null)
			{
				newTool = aso.gameObject.AddComponent<AudioTool>();
				newTool.audToModify = aso;
				newTool.feature = feat;
				// The source's volume at the moment of adding becomes the target. It is then
				// zeroed so the first frames start silent and Update raises it.
				newTool.intendedVolume = aso.volume;
				aso.volume = 0f;
			}
		}

		return newTool;
	}

	public enum Feature
	{
		FadeOut,
		BeginningEndClickRemove
	}
}
