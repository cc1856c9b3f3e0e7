/*
 * Captures one surface's settings from an engine object so they can be written back later. The
 * constructor reads the surface's flags, masks, parent range, visibility and fade distances, and
 * its material and property names. Where the surface's material or property is inherited, the
 * constructor also buffers that inherited instance. Apply writes the stored values to a given
 * object and surface index. It reassigns material and property by name, then restores any buffered
 * inherited state onto the instance the surface holds afterwards.
 */
namespace DrabeRen.Framework.Nodes
{
    using DrabeRen.Framework.Materials;

    /// <summary>
    /// Holds only values and keeps no field for the source object, so Apply can write to the same
    /// object or to another one with a matching surface index.
    /// </summary>
    public class SurfaceBuffer
    {
        // Int32 Fields
        private int enabled;
        /// <summary>
        /// Flags are kept as the engine's int values and passed back unchanged; no bool conversion
        /// happens here.
        /// </summary>
        private int decal;
        private int cast_shadow;
        private int receive_shadow;
        private int cast_world_shadow;
        private int receive_world_shadow;
        private int intersection;
        private int collision;
        private int light_mask;
        private int decal_mask;
        private int intersection_mask;
        private int collision_mask;
        private int viewport_mask;
        private int min_parent;
        private int max_parent;

        // Single Fields
        private float min_visible_distance;
        private float max_visible_distance;
        private float min_fade_distance;
        private float max_fade_distance;

        // String Fields
        private string material;

        // Reference Fields
        private MaterialBuffer material_buffer;

        /// <summary>
        /// The property name and its optional inherited buffer mirror the material pair above.
        /// </summary>
        private string property;
        PropertyBuffer property_buffer;

        // Constructor
        public SurfaceBuffer(DrabeRen.Object obj, int surface)
        {
            enabled = obj.isEnabled(surface);
            decal = obj.getDecal(surface);

            cast_shadow = obj.getCastShadow(surface);
            receive_shadow = obj.getReceiveShadow(surface);
            cast_world_shadow = obj.getCastWorldShadow(surface);
            receive_world_shadow = obj.getReceiveWorldShadow(surface);

            intersection = obj.getIntersection(surface);
            collision = obj.getCollision(surface);

            light_mask = obj.getLightMask(surface);
            decal_mask = obj.getDecalMask(surface);
            viewport_mask = obj.getViewportMask(surface);
            intersection_mask = obj.getIntersectionMask(surface);
            collision_mask = obj.getCollisionMask(surface);

            min_parent = obj.getMinParent(surface);
            max_parent = obj.getMaxParent(surface);

            min_visible_distance = obj.getMinVisibleDistance(surface);
            max_visible_distance = obj.getMaxVisibleDistance(surface);
            min_fade_distance = obj.getMinFadeDistance(surface);
            max_fade_distance = obj.getMaxFadeDistance(surface);

            material = obj.getMaterialName(surface);
            // The inherited material is buffered only when isMaterialInherited returns 1;
            // otherwise material_buffer stays null and Apply only reassigns the name.
            if (obj.isMaterialInherited(surface) == 1)
            {
                material_buffer = new MaterialBuffer(obj.getMaterialInherit(surface));
            }

            property = obj.getPropertyName(surface);
            if (obj.isPropertyInherited(surface) == 1)
            {
                property_buffer = new PropertyBuffer(obj.getPropertyInherit(surface));
            }
        }

        // Methods
        public void Apply(DrabeRen.Object obj, int surface)
        {
            // Plain settings are written first; material and property come last because
            // reassigning them changes which inherited instance the buffered state is restored
            // into.
            obj.setEnabled(enabled, surface);

            obj.setDecal(decal, surface);
            obj.setCastShadow(cast_shadow, surface);
            obj.setReceiveShadow(receive_shadow, surface);
            obj.setCastWorldShadow(cast_world_shadow, surface);
            obj.setReceiveWorldShadow(receive_world_shadow, surface);

            obj.setIntersection(intersection, surface);
            obj.setCollision(collision, surface);

            obj.setLightMask(light_mask, surface);
            obj.setDecalMask(decal_mask, surface);
            obj.setViewportMask(viewport_mask, surface);
            obj.setIntersectionMask(intersection_mask, surface);
            obj.setCollisionMask(collision_mask, surface);

            obj.setMinParent(min_parent, surface);
            obj.setMaxParent(max_parent, surface);

            obj.setMinVisibleDistance(min_visible_distance, surface);
            obj.setMaxVisibleDistance(max_visible_distance, surface);
            obj.setMinFadeDistance(min_fade_distance, surface);
            obj.setMaxFadeDistance(max_fade_distance, surface);

            // A null or empty name clears the surface material with setMaterial(null). Otherwise
            // the name is set and getMaterialInherit is called afterwards, so the buffer restores
            // into the instance the surface holds after reassignment.
            if (!string.IsNullOrEmpty(material))
            {
                obj.setMaterial(material, surface);

                // Buffered inherited state is applied only when the name is non-empty; with an
                // empty name it is dropped.
                if (material_buffer != null)
                    material_buffer.Restore(obj.getMaterialInherit(surface));
            }
            else
            {
                obj.setMaterial(null, surface);
            }

            // Same rule for the property: an empty name clears it; otherwise the name is set and
            // any buffered inherited state is restored after it.
            if (!string.IsNullOrEmpty(property))
            {
                obj.setProperty(property, surface);
                if (property_buffer != null)
                    property_buffer.Restore(obj.getPropertyInherit(surface));
            }
            else
            {
                obj.setProperty(null, surface);
            }
        }
    }
}
