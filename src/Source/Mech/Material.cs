using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Texture manifest
/// </summary>
[System.Serializable]
public class ZTexture
{
    /// <summary>
    /// Texture name
    /// </summary>
    /// <remarks>Matches the name in material's texture field</remarks>
    public string name;
    /// <summary>
    /// Alpha type
    /// </summary>
    /// <remarks>Same sources as for material's flags</remarks>
    public AlphaMode alpha;
    /// <summary>
    /// Unity texture instance bound to this manifest
    /// </summary>
    public Texture2D texture;

    /// <summary>
    /// Alpha type enumeration
    /// </summary>
    public enum AlphaMode
    {
        None = 0,
        Full = 1,
    }

    /// <summary>
    /// Find texture by it's name and return it's <see cref="texture"/> field, or red texture, if not found
    /// </summary>
    /// <param name="textures">list of texture manifests</param>
    /// <param name="name">texture manifest name</param>
    /// <returns><see cref="texture"/> field, or red texture, if not found</returns>
    public static Texture2D GetTexture(Dictionary<string, ZTexture> textures, string name)
    {
        // A null dictionary is logged as an error and answered with MainUI.bogus rather than
        // throwing, so callers always get a texture object back.
        if (textures == null)
        {
            UnityEngine.Debug.LogError("textures is null");
            return MainUI.bogus;
        }
        ZTexture tr = null;
        // The name must not be null, since Dictionary throws on a null key.
        if (textures.TryGetValue(name, out tr))
        {
            return tr.texture;
        }
        else
        {
            // A missing name is logged at normal level, not as an error, and also falls back to
            // MainUI.bogus.
            UnityEngine.Debug.LogFormat("Texture '{0}' not found", name);
            return MainUI.bogus;
        }
    }
}

/// <summary>
/// Used by Mesh Material, colored by default (not removed or tinted)
/// </summary>
[System.Serializable]
public class ZMaterial
{
    /// <summary>
    /// <see cref="ZTextured"/>, if applicable
    /// </summary>
    public ZTextured textured;
    /// <summary>
    /// <see cref="ZColored"/>, if applicable
    /// </summary>
    public ZColored colored;

    Material _finalMaterial;

    public int realIndex { get; set; }

    /// <summary>
    /// Final Unity Material that can be used as mesh material
    /// </summary>
    public Material finalMaterial
    {
        get
        {
            // The material is built once and cached. Unity's overloaded == also reports a
            // destroyed material as null, so a destroyed one is rebuilt on next access.
            if (_finalMaterial == null)
            {
                Material m = null;
                // Textured wins over colored. If textured is set but its manifest is still null,
                // colored is not tried and null is returned. Because null is not cached, a later
                // access after the manifest is filled builds the material.
                if (textured != null)
                {
                    if (textured.ztManifest != null)
                    {
                        // Only Full selects the alpha template; any other value gets the opaque
                        // one.
                        if (textured.ztManifest.alpha == ZTexture.AlphaMode.Full)
                        {
                            // A copy is made, so setting textures and the name never alters the
                            // shared template.
                            m = Material.Instantiate(Main.defaultMaterialAlpha);
                        }
                        else
                        {
                            m = Material.Instantiate(Main.defaultMaterial);
                        }

                        m.SetTexture("_MainTex", textured.ztManifest.texture);
                        // The same texture also serves as the occlusion map.
                        m.SetTexture("_OcclusionMap", textured.ztManifest.texture);
                        m.name = textured.ztManifest.name;
                    }
                }
                else if (colored != null)
                {
                    m = Material.Instantiate(Main.defaultColored);
                    m.name = "Colored";
                }
                _finalMaterial = m;
            }
            return _finalMaterial;
        }
    }
}

/// <summary>
/// Used by Mesh and Mesh Materials, used if material has a texture
/// </summary>
[System.Serializable]
public class ZTextured
{
    /// <summary>
    /// Texture manifest name
    /// </summary>
    public string texture;
    /// <summary>
    /// <see cref="ZTexture"/>, can be null until <see cref="MainUI.StartupCreateTextures"/> call
    /// </summary>
    public ZTexture ztManifest { get; set; }
    public int unk32;
    public bool flag;
    public int pointer;
}

/// <summary>
/// Used by Mesh Material, used if material has a color
/// </summary>
[System.Serializable]
public class ZColored
{
    /// <summary>
    /// Unity-compatible color
    /// </summary>
    /// <remarks>Note, that mech shader will make completely black *visual* material transparent</remarks>
    public Color32 color;
    public int unk00;
    public int unk32;
}
