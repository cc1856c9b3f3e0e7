/*
 * Captures a material's blend functions, render values, option flags, named states, image textures
 * and parameters, and can write that snapshot back onto a material or compare two snapshots. The
 * constructor reads everything once. Restore looks up states, textures and parameters by name in
 * the target, so any name the target lacks is skipped. Equals compares the captured values only,
 * not the names or the source material.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Resources;
using System.Windows.Forms;
using DrabeRen.Framework.Logics;

namespace DrabeRen.Framework.Materials
{
    public class MaterialBuffer
    {
        private Material material;
        private string material_name;
        /// <summary>
        /// Empty string when the material has no parent.
        /// </summary>
        private string parent_name;

        // State Sets
        private int blend_src;
        private int blend_dest;

        // Render States
        private int downsize;
        private int order;
        private int offset;
        private int light_mask;
        private int viewport_mask;
        private int occlusion_mask;
        private int light_blending;
        /// <summary>
        /// One int per option, in the same order as option_names. Restore reads them back by
        /// position, so the getter sequence in the constructor and the setter sequence in Restore
        /// must stay aligned.
        /// </summary>
        private List<int> options;
        /// <summary>
        /// Labels for the option slots; here only their count sizes the options list.
        /// </summary>
        private string[] option_names = new string[]
        {
            "PostDeferred",
            "PostRefraction",
	        "PostScattering",
	        "DepthMask",
	        "GlowMask",
	        "ParallaxMask",
	        "AlphaTest",
			"TwoSided",
	        "CastShadow",
	        "ReceiveShadow",
	        "CastWorldShadow",
	        "ReceiveWorldShadow",
	        "CastTranslucent",
	        "ReceiveTranslucent" 
        };
        /// <summary>
        /// State name to its int value.
        /// </summary>
        private Dictionary<string, object> states = new Dictionary<string, object>();

        // Textures
        private Dictionary<string, object> textures = new Dictionary<string, object>();

        // Parameters
        private Dictionary<string, object> parameters = new Dictionary<string, object>();

        public MaterialBuffer(Material m)
        {
            material = m;
            material_name = m.getName();
            Material pm = m.getParent();
            parent_name = pm != null ? pm.getName() : "";

            blend_src = material.getBlendSrcFunc();
            blend_dest = material.getBlendDestFunc();

            downsize = material.getDownsize();
            order = material.getOrder();
            offset = material.getOffset();
            light_mask = material.getLightMask();
            viewport_mask = material.getViewportMask();
            occlusion_mask = material.getOcclusionMask();
            light_blending = material.getLightBlending();

            options = new List<int>(option_names.Length);
            options.Add(material.getPostDeferred());
            options.Add(material.getPostRefraction());
            options.Add(material.getPostScattering());
            options.Add(material.getDepthMask());
            options.Add(material.getGlowMask());
            options.Add(material.getParallaxMask());
            options.Add(material.getAlphaTest());
            options.Add(material.getTwoSided());
            options.Add(material.getCastShadow());
            options.Add(material.getReceiveShadow());
            options.Add(material.getCastWorldShadow());
            options.Add(material.getReceiveWorldShadow());
            options.Add(material.getCastTranslucent());
            options.Add(material.getReceiveTranslucent());

            // Dictionary.Add throws on a repeated key, so every state name read here must be
            // distinct.
            for (int i = 0; i < material.getNumStates(); i++)
            {
                states.Add(material.getStateName(i), material.getState(i));
            }

            for (int i = 0; i < material.getNumTextures(); i++)
            {
                // Textures of other types are not captured, so Restore leaves them untouched.
                if (material.getTextureType(i) == Material.MATERIAL_TEXTURE_IMAGE)
                {
                    textures.Add(material.getTextureName(i), material.getImageTextureName(i));
                }
            }

            for (int i = 0; i < material.getNumParameters(); i++)
            {
                int parameter_type = material.getParameterType(i);
                string parameter_name = material.getParameterName(i);
                // Codes 1, 2 and 3 store the results of getParameter, getParameterSlider and
                // getParameterExpression; any other code is not captured. Restore later chooses a
                // setter from the stored value's runtime type, not from this code.
                if (parameter_type == 1)
                {
                    parameters.Add(parameter_name, material.getParameter(i));
                }
                else if (parameter_type == 2)
                {
                    parameters.Add(parameter_name, material.getParameterSlider(i));
                }
                else if (parameter_type == 3)
                {
                    parameters.Add(parameter_name, material.getParameterExpression(i));
                }
            }
        }

        public string Name
        {
            get
            {
                return material_name;
            }
        }

        public string ParentName
        {
            get
            {
                return parent_name;
            }
        }

        /// <summary>
        /// Blend, render and option values are always written. Named entries are written only where
        /// the target's find call returns an index other than -1.
        /// </summary>
        public void Restore(Material mat)
        {
            mat.setBlendFunc(blend_src, blend_dest);
            mat.setDownsize(downsize);
            mat.setOrder(order);
            mat.setOffset(offset);
            mat.setLightMask(light_mask);
            mat.setViewportMask(viewport_mask);
            mat.setOcclusionMask(occlusion_mask);
            mat.setLightBlending(light_blending);

            // cnt walks the 14 options in capture order.
            int cnt = 0;
            mat.setPostDeferred(options[cnt++]);
            mat.setPostRefraction(options[cnt++]);
            mat.setPostScattering(options[cnt++]);
            mat.setDepthMask(options[cnt++]);
            mat.setGlowMask(options[cnt++]);
            mat.setParallaxMask(options[cnt++]);
            mat.setAlphaTest(options[cnt++]);
            mat.setTwoSided(options[cnt++]);
            mat.setCastShadow(options[cnt++]);
            mat.setReceiveShadow(options[cnt++]);
            mat.setCastWorldShadow(options[cnt++]);
            mat.setReceiveWorldShadow(options[cnt++]);
            mat.setCastTranslucent(options[cnt++]);
            mat.setReceiveTranslucent(options[cnt++]);

            foreach (var n in states)
            {
                int n_index = mat.findState(n.Key);
                if (n_index != -1)
                {
                    mat.setState(n_index, (int)n.Value);
                }
            }

            foreach (var n in textures)
            {
                int n_index = mat.findTexture(n.Key);
                if (n_index != -1)
                {
                    mat.setImageTextureName(n_index, (string)n.Value);
                }
            }

            foreach (var n in parameters)
            {
                int n_index = mat.findParameter(n.Key);
                if (n_index != -1)
                {
                    // A stored value that is not a vec4, float or string is skipped.
                    if (n.Value is vec4)
                    {
                        mat.setParameter(n_index, (vec4)n.Value);
                    }
                    else if (n.Value is float)
                    {
                        mat.setParameterSlider(n_index, (float)n.Value);
                    }
                    else if (n.Value is string)
                    {
                        mat.setParameterExpression(n_index, (string)n.Value);
                    }
                }
            }
        }

        /// <summary>
        /// An overload taking MaterialBuffer, not an override of object.Equals. It returns false
        /// for null and otherwise compares every captured value, but not the name or the parent
        /// name.
        /// </summary>
        public bool Equals(MaterialBuffer buffer)
        {
            if (buffer == null)
                return false;

            return blend_src == buffer.blend_src
                && blend_dest == buffer.blend_dest
                && downsize == buffer.downsize
                && order == buffer.order
                && offset == buffer.offset
                && light_mask == buffer.light_mask
                && viewport_mask == buffer.viewport_mask
                && occlusion_mask == buffer.occlusion_mask
                && light_blending == buffer.light_blending
                && isListEquals(options, buffer.options)
                && isDictionaryEquals(states, buffer.states)
                && isDictionaryEquals(textures, buffer.textures)
                && isDictionaryEquals(parameters, buffer.parameters);
        }

        private bool isListEquals(List<int> arg1, List<int> arg2)
        {
            if (arg1.Count != arg2.Count)
                return false;
            for (int i = 0; i < arg1.Count; i++)
            {
                if (arg1[i] != arg2[i])
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Equal counts, plus every key of arg1 being present in arg2, make the key sets equal.
        /// Values are compared by arg1's runtime type: int and float exactly, vec4 per component,
        /// string by content. A value of any other type counts as equal. The cast of arg2's value
        /// throws if the two sides hold different types under one key.
        /// </summary>
        private bool isDictionaryEquals(Dictionary<string, object> arg1, Dictionary<string, object> arg2)
        {
            if (arg1.Count != arg2.Count)
                return false;

            foreach (var s in arg1)
            {
                if (!arg2.ContainsKey(s.Key))
                    return false;

                if (s.Value is int)
                {
                    if ((int)arg2[s.Key] != (int)s.Value)
                        return false;
                }
                else if (s.Value is float)
                {
                    if ((float)arg2[s.Key] != (float)s.Value)
                        return false;
                }
                else if (s.Value is vec4)
                {
                    vec4 vec1 = (vec4)s.Value;
                    vec4 vec2 = (vec4)arg2[s.Key];
                    if (vec1.x != vec2.x || vec1.y != vec2.y || vec1.z != vec2.z || vec1.w != vec2.w)
                        return false;
                }
                else if (s.Value is string)
                {
                    if ((string)arg2[s.Key] != (string)s.Value)
                        return false;
                }
            }

            return true;
        }
    }
}
