/*
 * Components that hold the paint kit scene's parts for the texture builder: decal materials and
 * number renderers per car model and league, outfit and hat decal materials, the outfit and hat
 * style sprites, and a swapper that puts textures onto materials found by name.
 */
using DORNEMEX.CarManager;
using DORNEMEX.Types;
using DORNEMEX.UI.PaintKitTextureBuilder;
using UnityEngine;

namespace DORNEMEX.UI.Screens.Common_PaintKit
{
    // The decal materials and number renderers of one car model in one league.
    public class PaintKitDecalSet : MonoBehaviour
    {
        public enum Set
        {
            basic = 0,
            dirt = 1,
            /// <summary>
            /// The values skip 2, so (Set)2 is not a named set.
            /// </summary>
            sponsor = 3
        }

        public CarModel m_car_model;
        public LeagueType m_league;
        public MeshRenderer[] m_number_mesh_renderers;
        public MeshRenderer[] m_ones_number_mesh_renderers;
        public MeshRenderer[] m_tens_number_mesh_renderers;

        // One for each DecalCarGraphicGroups spot, in its order.
        [SerializeField]
        Material[] m_decal_materials;

        public Material GetMaterial(PaintKitCarTextureBuilder.DecalCarGraphicGroups group)
        {
            // Indexes by the group's number; a group at or past the array's length throws
            // IndexOutOfRangeException.
            return m_decal_materials[(int)group];
        }
    }

    public class OutfitDecalSet : MonoBehaviour
    {
        public Material chest;
        public Material rshoulder;
        public Material lshoulder;
        public Material back;
        public Material hat;

        public Material GetMaterial(PaintKitCarTextureBuilder.DecalOutfitGraphicGroups group)
        {
            switch (group)
            {
                case PaintKitCarTextureBuilder.DecalOutfitGraphicGroups.CHEST: return chest;
                case PaintKitCarTextureBuilder.DecalOutfitGraphicGroups.R_SHOULDER: return rshoulder;
                case PaintKitCarTextureBuilder.DecalOutfitGraphicGroups.L_SHOULDER: return lshoulder;
                case PaintKitCarTextureBuilder.DecalOutfitGraphicGroups.BACK: return back;
                case PaintKitCarTextureBuilder.DecalOutfitGraphicGroups.HAT: return hat;
            }
            // Any other group value gives null.
            return null;
        }
    }

    // The root of the PaintKitOutfitTextures scene: the outfit and hat styles.
    public class PaintKitOutfitTextures : MonoBehaviour
    {
        public Sprite[] outfit_pinstripe_sprite;
        public Sprite outfit_overlay_sprite;
        public Sprite[] hat_pinstripe_sprite;
        public Sprite hat_overlay_sprite;
    }

    public class PaintKitSpriteChooserData
    {
        public PaintKitCarTextureBuilder.SpriteFinderData sfd;
        public Sprite sprite;
    }

    // Puts textures on the scene's materials by name.
    public class TextureSwapper : MonoBehaviour
    {
        [SerializeField]
        Material[] m_materials;

        public void SetTexture(string material_name, Texture texture)
        {
            // Every material with that exact, case-sensitive name gets the texture, not just the
            // first. When no name matches, nothing changes.
            for (int i = 0; i < m_materials.Length; ++i)
            {
                if (m_materials[i].name == material_name)
                {
                    m_materials[i].mainTexture = texture;
                }
            }
        }
    }
}
