/*
 * Takes a snapshot of a Property in the constructor (its intersection and collision values, its
 * states and its parameters) and writes that snapshot onto a property with Restore. States and
 * parameters are keyed by name, so Restore can target a different property and skips names that
 * property does not have. Each parameter is boxed as a CLR type chosen by its kind, and colors are
 * converted to System.Drawing.Color and back through ColorHelper.
 */
using System.Collections.Generic;

namespace DrabeRen.Framework.Nodes
{
    public class PropertyBuffer
    {
        private Property property;
        /// <summary>
        /// Index 0 holds intersection and index 1 holds collision; Restore reads them back in that
        /// same order.
        /// </summary>
        private List<int> options;
        /// <summary>
        /// Used only to size the options list.
        /// </summary>
        private string[] option_names = { "Intersection", "Collision" };

        /// <summary>
        /// Dictionary.Add throws on a repeated key, so the constructor fails if the property
        /// reports the same state or parameter name twice.
        /// </summary>
        private Dictionary<string, object> states = new Dictionary<string, object>();
        private Dictionary<string, object> parameters = new Dictionary<string, object>();

        public PropertyBuffer(Property p)
        {
            property = p;
            options = new List<int>(option_names.Length);
            options.Add(property.getIntersection());
            options.Add(property.getCollision());
            for (int i = 0; i < property.getNumStates(); i++)
            {
                states.Add(property.getStateName(i), property.getState(i));
            }

            for (int i = 0; i < property.getNumParameters(); i++)
            {
                // Parameter kinds not matched below are skipped and are not restored.
                int parameter_type = property.getParameterType(i);
                string name = property.getParameterName(i);
                // The CLR type stored for each parameter records its kind, and Restore dispatches
                // on that type. This is why a switch is stored as a List<int> and a mask as a
                // uint: both stay distinct from a plain int.
                if (parameter_type == (int)ENUM_PROPERTY_PARAMETER_TYPE.PROPERTY_PARAMETER_INT)
                    parameters.Add(name, property.getParameterInt(i));
                else if (parameter_type == (int)ENUM_PROPERTY_PARAMETER_TYPE.PROPERTY_PARAMETER_FLOAT)
                    parameters.Add(name, property.getParameterFloat(i));
                else if (parameter_type == (int)ENUM_PROPERTY_PARAMETER_TYPE.PROPERTY_PARAMETER_TOGGLE)
                    parameters.Add(name, property.getParameterToggle(i) == 1);
                else if (parameter_type == (int)ENUM_PROPERTY_PARAMETER_TYPE.PROPERTY_PARAMETER_SWITCH)
                    parameters.Add(name, new List<int> { property.getParameterSwitch(i) });
                else if (parameter_type == (int)ENUM_PROPERTY_PARAMETER_TYPE.PROPERTY_PARAMETER_STRING)
                    parameters.Add(name, property.getParameterString(i));
                else if (parameter_type == (int)ENUM_PROPERTY_PARAMETER_TYPE.PROPERTY_PARAMETER_COLOR)
                    parameters.Add(name, DrabeRen.Common.Helpers.ColorHelper.GetDrawingColor(property.getParameterColor(i)));
                else if (parameter_type == (int)ENUM_PROPERTY_PARAMETER_TYPE.PROPERTY_PARAMETER_VECTOR3)
                    parameters.Add(name, property.getParameterVec3(i));
                else if (parameter_type == (int)ENUM_PROPERTY_PARAMETER_TYPE.PROPERTY_PARAMETER_VECTOR4)
                    parameters.Add(name, property.getParameterVec4(i));
                else if (parameter_type == (int)ENUM_PROPERTY_PARAMETER_TYPE.PROPERTY_PARAMETER_MASK)
                    parameters.Add(name, (uint)property.getParameterMask(i));
            }
        }

        public void Restore(Property property)
        {
            int op_i = 0;
            // op_i must follow the same order in which the constructor added the options.
            property.setIntersection(options[op_i++]);
            property.setCollision(options[op_i++]);
            foreach (KeyValuePair<string, object> kvp in states)
            {
                // A state name the target property lacks returns -1 and is skipped.
                int idx = property.findState(kvp.Key);
                if (idx != -1)
                {
                    property.setState(idx, (int)kvp.Value);
                }
            }

            foreach (KeyValuePair<string, object> kvp in parameters)
            {
                int idx = property.findParameter(kvp.Key);
                if (idx != -1)
                {
                    // The type checks are exact: a boxed uint or bool is not an int, so masks and
                    // toggles reach their own branches.
                    if (kvp.Value is int)
                    {
                        property.setParameterInt(idx, (int)kvp.Value);
                    }
                    else if (kvp.Value is float)
                    {
                        property.setParameterFloat(idx, (float)kvp.Value);
                    }
                    else if (kvp.Value is bool)
                    {
                        property.setParameterToggle(idx, (bool)kvp.Value ? 1 : 0);
                    }
                    else if (kvp.Value is List<int>) //actually, switch
                    {
                        // The list always holds one element, the switch value stored by the
                        // constructor.
                        property.setParameterSwitch(idx, (kvp.Value as List<int>)[0]);
                    }
                    else if (kvp.Value is string)
                    {
                        property.setParameterString(idx, (string)kvp.Value);
                    }
                    else if (kvp.Value is System.Drawing.Color)
                    {
                        property.setParameterColor(idx, DrabeRen.Common.Helpers.ColorHelper.GetVec4Color((System.Drawing.Color)kvp.Value));
                    }
                    else if (kvp.Value is vec3)
                    {
                        property.setParameterVec3(idx, (vec3)kvp.Value);
                    }
                    else if (kvp.Value is vec4)
                    {
                        property.setParameterVec4(idx, (vec4)kvp.Value);
                    }
                    else if (kvp.Value is uint) //actually, mask
                    {
                        // In the default unchecked context the bit pattern is kept, so a mask
                        // stored as 0xFFFFFFFF is restored as -1, which is the int it was read
                        // from.
                        property.setParameterMask(idx, (int)(uint)kvp.Value);
                    }
                }
            }
        }
    }
}
