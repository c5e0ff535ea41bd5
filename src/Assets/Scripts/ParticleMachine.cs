/*
 * Hands out fresh particle GameObjects cloned from inactive templates that are built on first use.
 * Each template getter returns a new active clone on every read, so reading a property twice makes
 * two objects. Building a template needs Main.reader.world with its manifest textures loaded.
 */
using UnityEngine;
using UnityEngine.UI;

public class ParticleMachine
{
	static GameObject _fireTemplate = null;
	public static GameObject fireTemplate
	{
		get
		{
			if (_fireTemplate == null)
			{
				// First access only: the prefab is cloned, given an additive material with a world
				// texture, and kept inactive as the source for later clones.
				_fireTemplate = GameObject.Instantiate(Resources.Load("Prefabs/Particles/Fire1") as GameObject);
				ParticleSystemRenderer renderer = _fireTemplate.GetComponent<ParticleSystemRenderer>();
				Material fireMat = new Material(Shader.Find("Particles/Additive"));
				fireMat.SetTexture("_MainTex", Main.reader.world.manifestTextures["fire_f09"].texture);
				renderer.material = fireMat;
				_fireTemplate.SetActive(false);
			}
			GameObject newParticle = GameObject.Instantiate(_fireTemplate);
			newParticle.name = "fire1";
			newParticle.SetActive(true);
			return newParticle;
		}
	}

	static GameObject _ppcSparkTrailTemplate = null;
	public static GameObject ppcSparkTrailTemplate
	{
		get
		{
			if (_ppcSparkTrailTemplate == null)
			{
				_ppcSparkTrailTemplate = GameObject.Instantiate(Resources.Load("Prefabs/Particles/ppcsparks") as GameObject);
				ParticleSystemRenderer renderer = _ppcSparkTrailTemplate.GetComponent<ParticleSystemRenderer>();
				Material fireMat = new Material(Shader.Find("Particles/Additive"));
				fireMat.SetTexture("_MainTex", Main.reader.world.manifestTextures["spark_part3"].texture);
				renderer.material = fireMat;
				_ppcSparkTrailTemplate.SetActive(false);
			}
			GameObject newParticle = GameObject.Instantiate(_ppcSparkTrailTemplate);
			newParticle.name = "fire1";
			newParticle.SetActive(true);
			return newParticle;
		}
	}

	public static GameObject QuickFire(float life = Mathf.Infinity)
	{
		GameObject g = fireTemplate;
		ParticleSystem ps = g.GetComponent<ParticleSystem>();
		ParticleSystem.MainModule psM = ps.main;
		psM.duration = life;
		// A finite life stops looping and destroys the object ten seconds after life, so life 3 is
		// destroyed at 13 s. The default infinite life keeps looping and is never destroyed here.
		if (life < Mathf.Infinity)
		{
			psM.loop = false;
			GameObject.Destroy(g, life + 10f); //destroy system after it's all unlooped - 10 seconds as a buffer
		}
		return g;
	}
	public static GameObject QuickPPCSparks()
	{
		return ppcSparkTrailTemplate;
	}
	public Main reader
	{
		get
		{
			return Main.reader;
		}
	}
}
