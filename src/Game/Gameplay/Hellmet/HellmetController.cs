/*
 * Drives the visible figure of one pooled hellmet from simulation states. Init places it and
 * applies team color, stencil bit, skin meshes and nameplate. Each later ElbeVotate passed to
 * SetState is mirrored onto weapons, arm rigs, the vehicle seat, the hit flash, the super effect
 * and the crushed scale. Update only advances the two time-based effects: the damage flash and the
 * jump into or out of a vehicle. Awake appends occlusion outline materials once, as per-renderer
 * copies drawn on extra submeshes, and a static cache shares those extended meshes between figures
 * with the same source mesh.
 */
using System.Linq;
using Elbevo.Core.ECS.Ai;
using Elbevo.Core.ECS.Entities;
using Elbevo.Core.ECS.Types;
using Elbevo.Core.Networking.Types;
using Elbevo.Game.Utils;
using Elbevo.Services;
using Elbevo.Services.Interfaces;
using Reflex.Attributes;
using UnityEngine;
using UnityEngine.Animations.Rigging;
using UnityEngine.Audio;
using UnityEngine.Serialization;

namespace Elbevo.Game.Gameplay.Hellmet
{
    /// <summary>
    /// Pooled through IPoolObject&lt;ElbeVotate&gt;: Reset deactivates and neutralises an instance,
    /// and Init brings it back. Init needs a state whose _baseId is 1 or more, because it indexes
    /// the match color and player tables with _baseId - 1.
    /// </summary>
    public class HellmetController : MonoBehaviour, IPoolObject<ElbeVotate>
    {
        /// <summary>
        /// Filled by Reflex injection. It plays the pickup and melee sounds at the figure's world
        /// position.
        /// </summary>
        [Inject] private IAudioManager _audioManager;
        /// <summary>
        /// Source of the per-slot skin meshes that ApplySlot swaps in.
        /// </summary>
        [Inject] private ISkinProvider _skinProvider;

        [SerializeField] private PositionSmoother visualObject = null;
        [FormerlySerializedAs("buddyAnimator")]
        [SerializeField] private HellmetAnimator hellmetAnimator = null;

        /// <summary>
        /// Length of the damage flash in seconds. Update divides the remaining _flashTimer by it to
        /// get the fade factor.
        /// </summary>
        [SerializeField] private float flashDuration = 0.15f;

        // Umriss hinter Waenden anzeigen. Im Hauptmenue schalten UIManager, ScreenManager und
        // MenuLobbyLineup ihn per Code aus (OcclusionOutlineEnabled) -- dieser Haken ist fuer
        // Figuren, die das nicht selbst tun.
        [Tooltip(
            "Umriss hinter Waenden anzeigen. Im Hauptmenue schalten UIManager, ScreenManager und " +
            "MenuLobbyLineup ihn per Code aus (OcclusionOutlineEnabled) -- dieser Haken ist fuer " +
            "Figuren, die das nicht selbst tun.")]
        [SerializeField] private bool showOcclusionOutline = true;

        [Header("Weapons")]
        [SerializeField] private GameObject granade;
        [SerializeField] private GameObject bazooka;
        [SerializeField] private GameObject pistole;
        [SerializeField] private GameObject mortar;
        [SerializeField] private GameObject rifle;
        [SerializeField] private GameObject shotgun;
        [SerializeField] private GameObject hitParticlePrefab;

        [Header("Sounds")]
        [SerializeField] private AudioResource meleeHitSounds;
        [SerializeField] private AudioResource meleeSounds;
        [SerializeField] private AudioResource splatSound;
        [SerializeField] private AudioClip pickupGunSound;

        [Header("Renderers")]
        [SerializeField] private SkinnedMeshRenderer helmetRenderer;
        [SerializeField] private SkinnedMeshRenderer bodyRenderer;
        [SerializeField] private SkinnedMeshRenderer legsRenderer;
        [SerializeField] private SkinnedMeshRenderer faceRenderer;

        [Header("Rigs")]
        [SerializeField] private Rig bazookaRig;
        [SerializeField] private Rig pistoleRig;
        [SerializeField] private Rig boxRig;
        [SerializeField] private Rig rifleRig;
        [SerializeField] private Rig shotgunRig;

        // Teamfarbe auch im dunklen Nachtmodus -- Faktor >1 geht ins HDR und loest Bloom aus.
        [Header("Team-Emission")]
        [Tooltip("Wie stark der Hellmet in seiner Teamfarbe glimmt. 0 schaltet es ab. Werte ueber " +
                 "1 gehen ins HDR und loesen Bloom aus -- gerade nachts, wenn das Directional Light " +
                 "heruntergefahren ist (siehe DayNightCycle), bleiben die Teams dadurch auseinanderzuhalten.")]
        [SerializeField, Range(0f, 3f)] private float teamEmissionIntensity = 0.25f;

        [Header("Panzer Ein-/Ausstieg")]
        [Tooltip(
            "Wie lange der sichtbare Sprung in den bzw. aus dem Panzer dauert, in Sekunden. Steuerung und " +
            "Kamera wechseln sofort mit elbeVotate._vehicleId (siehe ActionSystem/CameraManager) -- das " +
            "hier ist rein die sichtbare Bewegung des Koerpers, der optisch noch nachspringt.")]
        [SerializeField] private float vehicleTransitionDuration = 0.3f;

        [Tooltip("Zusaetzliche Hoehe des Sprungbogens beim Ein-/Aussteigen, in Metern.")]
        [SerializeField] private float vehicleTransitionArcHeight = 1f;

        /// <summary>
        /// Negative means no vehicle jump is running; 0 or more is the seconds elapsed in the
        /// current jump. Update only calls UpdateVehicleTransition while this is not negative.
        /// </summary>
        private float _vehicleTransitionElapsed = -1f;

        [Header("Occlusion Materials")]
        [Tooltip(
            "Zusatzmaterialien fuer die Sichtbarkeit hinter Waenden, in Teamfarbe. " +
            "Fuer einen Ring BEIDE eintragen: Elbevo/OccludedOutlineMask und " +
            "Elbevo/OccludedOutlineRing -- die Reihenfolge hier ist egal, die Zeichenfolge regeln " +
            "die Queues der Shader. Fuer eine gefuellte Silhouette stattdessen nur " +
            "Elbevo/OccludedSilhouette. Leer laesst die Durchsicht ganz weg.")]
        [SerializeField] private Material[] occlusionMaterials;

        // Flash on damage
        private Color _teamColor = Color.white;

        /// <summary>
        /// -1 means no health is known yet. SetState only flashes when this is 0 or more and the
        /// new health is lower, so the first state after Reset never flashes.
        /// </summary>
        private int _previousHealth = -1;

        /// <summary>
        /// Last super state shown, so ApplySuperVisuals runs only when the simulation value
        /// changes.
        /// </summary>
        private bool _isSuper;

        // Der Superhellmet-Effekt (elbeVotate._isSuper, kommt aus der Simulation),
        // nur eingeblendet solange der Buff aktiv ist.
        [Header("Superhellmet-Effekt")]
        [Tooltip(
            "Partikeleffekt, der nur waehrend des Superhellmet-Buffs laeuft (elbeVotate._isSuper, " +
            "kommt aus der Simulation -- BigHeart-Buff). Standardmaessig deaktiviert am Prefab -- " +
            "ApplySuperVisuals schaltet ihn per SetActive dazu, statt ihn zu instanziieren/zerstoeren, " +
            "damit ein An/Aus keinen GC-Alloc kostet.")]
        [SerializeField] private GameObject superParticleEffect;

        [Tooltip(
            "Faerbt glow/plasma/electricArcs/flares von superParticleEffect auf die Teamfarbe um " +
            "(siehe ParticleTeamColorTinter). Optional -- fehlt die Referenz, bleibt der Effekt " +
            "einfach in seiner Originalfarbe.")]
        [SerializeField] private ParticleTeamColorTinter superParticleColorTinter;

        /// <summary>
        /// Shader property IDs are looked up once for all instances instead of hashing the names on
        /// every call.
        /// </summary>
        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        private static readonly int EmissionColorId = Shader.PropertyToID("_EmissionColor");
        private static readonly int SilhouetteColorId = Shader.PropertyToID("_SilhouetteColor");
        private static readonly int StencilBitId = Shader.PropertyToID("_StencilBit");
        /// <summary>
        /// One block is reused for every flash frame, so Update does not allocate while the flash
        /// fades.
        /// </summary>
        private MaterialPropertyBlock _flashPropertyBlock;
        /// <summary>
        /// Seconds left in the current flash. Zero or less means no flash is running and Update
        /// returns early.
        /// </summary>
        private float _flashTimer;

        // Jede Figur setzt ihr eigenes Teambit, 0x10..0x80.
        private const int FirstOcclusionStencilBit = 0x10;
        /// <summary>
        /// Four team bits fit from 0x10 upward: 0x10, 0x20, 0x40 and 0x80.
        /// </summary>
        private const int MaxOcclusionStencilBits = 4;

        /// <summary>
        /// Materials are attached first so that an unticked showOcclusionOutline has something to
        /// detach. The detached copies stay stored, so the outline can be switched back on later.
        /// </summary>
        private void Awake()
        {
            _flashPropertyBlock = new MaterialPropertyBlock();
            AttachOccludedSilhouettes();
            if (!showOcclusionOutline)
            {
                DetachOcclusionMaterials();
            }

            _nameplate = gameObject.AddComponent<HellmetNameplate>();
        }

        // Haengt jedem Renderer die Durchsichts-Materialien an -- je Renderer als eigene Instanz,
        // damit SetColor sie pro Figur in der Teamfarbe faerben kann.
        private void AttachOccludedSilhouettes()
        {
            // With no list assigned, _occlusionMaterialCount stays 0, and every later outline
            // method returns early.
            if (occlusionMaterials == null)
            {
                return;
            }

            // The Unity bool conversion drops null or destroyed entries, so empty slots in the
            // inspector array add no submesh.
            Material[] used = occlusionMaterials.Where(n => n).ToArray();
            if (used.Length == 0)
            {
                return;
            }

            // Must be set before OutlineMesh runs, because OutlineMesh returns the source
            // unchanged while the count is still 0.
            _occlusionMaterialCount = used.Length;
            ForEachRenderer(meshRenderer =>
            {
                // The mesh gets its extra submeshes before materials are appended. Each appended
                // material then lines up with a submesh that covers the whole figure.
                meshRenderer.sharedMesh = OutlineMesh(meshRenderer.sharedMesh);

                Material[] skin = meshRenderer.sharedMaterials;
                // Skin materials keep their indices at the front. The occlusion copies take the
                // last _occlusionMaterialCount slots, which Detach and ForEachOcclusionMaterial
                // rely on.
                Material[] materials = new Material[skin.Length + used.Length];
                System.Array.Copy(skin, materials, skin.Length);
                for (int i = 0; i < used.Length; i++)
                {
                    // Je Renderer eine eigene Instanz -- SetColor/SetStencilBit faerben sie spaeter
                    // pro Figur, eine Zuweisung am gemeinsamen Material wuerde jede mitfaerben.
                    materials[skin.Length + i] = new Material(used[i]);
                }

                meshRenderer.sharedMaterials = materials;
            });
        }

        // Haengt fuer jedes Durchsichts-Material eine zusaetzliche Submesh mit allen Dreiecken an,
        // damit diese Materialien ueber die ganze Figur zeichnen. Kopien werden pro Quellmesh geteilt.
        private Mesh OutlineMesh(Mesh source)
        {
            // Returns the input unchanged when nothing is to be drawn, when the mesh is missing,
            // or when it is already an extended copy. An already extended copy could come from
            // ApplySlot or from a second Awake on a shared mesh, and wrapping it again would stack
            // more submeshes.
            if (_occlusionMaterialCount == 0 || !source || OutlineMeshCopies.Contains(source))
            {
                return source;
            }

            // The cache is keyed only by source mesh and shared by every figure. A destroyed
            // cached copy fails the bool check and is rebuilt.
            if (OutlineMeshes.TryGetValue(source, out Mesh cached) && cached)
            {
                return cached;
            }

            Mesh mesh = Instantiate(source);
            mesh.name = source.name + " (Umriss)";
            // Example: a source with 2 submeshes and 2 occlusion materials becomes 4 submeshes.
            // Submeshes 2 and 3 each hold the triangles of submeshes 0 and 1 combined.
            int subMeshCount = mesh.subMeshCount;
            System.Collections.Generic.List<int> triangles = new System.Collections.Generic.List<int>();
            for (int i = 0; i < subMeshCount; i++)
            {
                triangles.AddRange(mesh.GetTriangles(i));
            }

            mesh.subMeshCount = subMeshCount + _occlusionMaterialCount;
            for (int i = 0; i < _occlusionMaterialCount; i++)
            {
                // Bounds are not recalculated, because the added submeshes reuse existing vertices
                // and leave the mesh extent unchanged.
                mesh.SetTriangles(triangles, subMeshCount + i, false);
            }

            OutlineMeshes[source] = mesh;
            // The copy is remembered so that a later OutlineMesh call recognises it and does not
            // extend it again.
            OutlineMeshCopies.Add(mesh);
            return mesh;
        }



        /// <summary>
        /// Only the RGB values follow the team. A material without _SilhouetteColor, such as a pure
        /// mask pass, is skipped.
        /// </summary>
        private void ApplySilhouetteColor(Color color)
        {
            ForEachOcclusionMaterial(material =>
            {
                if (!material.HasProperty(SilhouetteColorId))
                {
                    return;
                }

                // The material's own alpha is kept, so the transparency set on the asset survives
                // recoloring.
                Color existing = material.GetColor(SilhouetteColorId);
                material.SetColor(SilhouetteColorId, new Color(color.r, color.g, color.b, existing.a));
            });
        }

        // Je Team ein eigenes Stencil-Bit ab FirstOcclusionStencilBit.
        private void ApplyOcclusionStencilBit(int baseId)
        {
            // Example: _baseId 1 gives slot 0 and bit 0x10, and _baseId 3 gives bit 0x40. Ids of 0
            // or below clamp to 0x10, and ids of 4 or above all share 0x80.
            int slot = Mathf.Clamp(baseId - 1, 0, MaxOcclusionStencilBits - 1);
            int bit = FirstOcclusionStencilBit << slot;
            ForEachOcclusionMaterial(material => material.SetFloat(StencilBitId, bit));
        }

        // Schaltet den Umriss zur Laufzeit ab bzw. wieder an -- im Hauptmenue gibt es keine Waende,
        // hinter denen jemand versteckt stehen koennte.
        public bool OcclusionOutlineEnabled
        {
            get => showOcclusionOutline;
            set
            {
                // Setting the same value again does nothing, so repeated calls can never strip or
                // append the materials twice.
                if (showOcclusionOutline == value)
                {
                    return;
                }

                showOcclusionOutline = value;
                if (value)
                {
                    ReattachOcclusionMaterials();
                }
                else
                {
                    DetachOcclusionMaterials();
                }
            }
        }

        private void DetachOcclusionMaterials()
        {
            // Nothing was attached in Awake, so there is nothing to strip.
            if (_occlusionMaterialCount == 0)
            {
                return;
            }

            ForEachRenderer(meshRenderer =>
            {
                // A renderer that already has stored materials has been detached before. Skipping
                // it keeps the stored copies from being overwritten.
                if (_detachedOcclusionMaterials.ContainsKey(meshRenderer))
                {
                    return;
                }

                Material[] materials = meshRenderer.sharedMaterials;
                // The occlusion copies are the trailing entries. Example: 3 skin materials plus 2
                // copies leaves keep = 3.
                int keep = materials.Length - _occlusionMaterialCount;
                if (keep < 0)
                {
                    // Schon ohne Durchsichts-Materialien -- nichts zu tun.
                    return;
                }

                // The stripped copies are stored per renderer, so Reattach and
                // ForEachOcclusionMaterial can still reach them.
                _detachedOcclusionMaterials[meshRenderer] = materials.Skip(keep).ToArray();
                meshRenderer.sharedMaterials = materials.Take(keep).ToArray();
            });
        }

        private void ReattachOcclusionMaterials()
        {
            ForEachRenderer(meshRenderer =>
            {
                // Only renderers detached earlier get materials back. Others are left as they are.
                if (!_detachedOcclusionMaterials.TryGetValue(meshRenderer, out Material[] saved))
                {
                    return;
                }

                // Ans Ende wie bei AttachOccludedSilhouettes.
                meshRenderer.sharedMaterials = meshRenderer.sharedMaterials.Concat(saved).ToArray();
                // The entry is cleared so that a later Detach stores the materials again instead
                // of returning early.
                _detachedOcclusionMaterials.Remove(meshRenderer);
            });
        }

        // Wendet auf jedes der _occlusionMaterialCount angehaengten Durchsichts-Materialien einer
        // Figur an -- im Standardbetrieb die am Ende jedes Renderers, sind sie per
        // OcclusionOutlineEnabled=false abgehaengt die ruhenden Kopien.
        private void ForEachOcclusionMaterial(System.Action<Material> action)
        {
            if (_occlusionMaterialCount == 0)
            {
                return;
            }

            // While detached, colors and stencil bits are written to the stored copies, so a
            // reattached outline already shows the current team.
            if (!showOcclusionOutline)
            {
                foreach (Material[] saved in _detachedOcclusionMaterials.Values)
                {
                    foreach (Material material in saved)
                    {
                        action(material);
                    }
                }

                return;
            }

            ForEachRenderer(meshRenderer =>
            {
                // Reading .materials gives this renderer its own material instances, so the
                // changes do not reach assets shared with other figures.
                Material[] materials = meshRenderer.materials;
                // Walks only the trailing _occlusionMaterialCount slots. The i >= 0 check covers a
                // renderer that has fewer materials than that.
                for (int i = materials.Length - _occlusionMaterialCount; i < materials.Length; i++)
                {
                    if (i >= 0)
                    {
                        action(materials[i]);
                    }
                }
            });
        }

        private readonly System.Collections.Generic.Dictionary<SkinnedMeshRenderer, Material[]>
            _detachedOcclusionMaterials = new System.Collections.Generic.Dictionary<SkinnedMeshRenderer, Material[]>();

        /// <summary>
        /// Static, so every hellmet reuses the extended copy of the same source mesh instead of
        /// building its own.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<Mesh, Mesh> OutlineMeshes =
            new System.Collections.Generic.Dictionary<Mesh, Mesh>();

        /// <summary>
        /// Holds every extended copy, so OutlineMesh can tell an extended mesh from a source mesh.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<Mesh> OutlineMeshCopies =
            new System.Collections.Generic.HashSet<Mesh>();

        /// <summary>
        /// Puts a returned pool instance back into a neutral, inactive state, so the next Init
        /// starts on foot with no weapon, no super effect, white color and no flash.
        /// </summary>
        public void Reset()
        {
            // A fighter that returns from a vehicle's seat leaves it, so its reuse starts on foot.
            transform.SetParent(null);
            transform.position = Vector3.zero;
            transform.rotation = Quaternion.identity;
            transform.localScale = Vector3.one;
            // With None stored, the first SetState after reuse that carries a weapon counts as a
            // change and plays the pickup sound.
            _activeWeapon = WeaponType.None;
            _isSuper = false;
            ApplySuperVisuals(false);
            gameObject.SetActive(false);
            // Restores body and legs, which a finished vehicle entry had hidden.
            SetBodyVisible(true);
            _vehicleTransitionElapsed = -1f;
            // Resets the team slots, the emission and the silhouette color to white until Init
            // sets the team color.
            SetColor(Color.white);
            _flashTimer = 0f;
            // Clears any flash override left on the renderers.
            ForEachRenderer(x => x.SetPropertyBlock(null));
            _previousHealth = -1;
            if (_nameplate)
            {
                _nameplate.SetVisible(false);
            }
        }

        /// <summary>
        /// The simulation yaw is in radians and is converted to degrees for Euler. The team color,
        /// the stencil bit and the player data are all looked up from the one-based _baseId.
        /// </summary>
        public void Init(ElbeVotate elbeVotate, World world)
        {
            transform.position = elbeVotate._position.FromVec3();
            transform.rotation =
                Quaternion.Euler(0f, elbeVotate._yaw * Mathf.Rad2Deg, 0);
            SetColor(MatchData.Instance.colors[elbeVotate._baseId - 1]);
            ApplyOcclusionStencilBit(elbeVotate._baseId);
            // Seeds the health baseline so that the first SetState only flashes on real damage.
            _previousHealth = elbeVotate._health;

            Elbevo.Core.Networking.Types.Types.PlayerData playerData =
                MatchData.Instance.PlayerData[elbeVotate._baseId - 1];
            ApplySkin(
                playerData.HelmetName,
                playerData.FaceName,
                playerData.BodyName,
                playerData.LegsName);
            ApplyNameplate(elbeVotate, playerData.Name);
        }

        // Namensschild -- siehe HellmetNameplate. Der eigene Hellmet bekommt kein Schild.
        private void ApplyNameplate(ElbeVotate elbeVotate, string playerName)
        {
            if (!_nameplate)
            {
                return;
            }

            // The local player's own figure hides its nameplate. Every other figure shows one,
            // marked by IsAlly as ally or enemy.
            byte localBase = MatchData.Instance.LocalBaseId;
            if (elbeVotate._baseId == localBase)
            {
                _nameplate.SetVisible(false);
                return;
            }

            _nameplate.SetVisible(true);
            _nameplate.SetPlayer(playerName, MatchData.Instance.IsAlly(elbeVotate._baseId, localBase));
            // Dividing by the float MaxHellmetHealth gives a fraction. Example: health 75 gives
            // 0.75.
            _nameplate.SetHealth(elbeVotate._health / MaxHellmetHealth);
        }

        private void Update()
        {
            // The vehicle jump is advanced before the flash, and independently of it, so both can
            // run in the same frame.
            if (_vehicleTransitionElapsed >= 0f)
            {
                UpdateVehicleTransition();
            }

            if (_flashTimer <= 0f)
            {
                return;
            }

            _flashTimer -= Time.deltaTime;
            // The factor falls from 1 to 0. Example: flashDuration 0.15 with 0.075 s left gives t
            // = 0.5, halfway between white and the team color.
            float t = Mathf.Clamp01(_flashTimer / flashDuration);
            if (t <= 0f)
            {
                // When the flash has run out, the override is removed so the materials show their
                // own colors again.
                ForEachRenderer(x => x.SetPropertyBlock(null));
                return;
            }

            // A property block on a renderer overrides _BaseColor on all of its materials for the
            // moment of the flash. At t = 1 the figure is fully white.
            _flashPropertyBlock.SetColor(BaseColorId, Color.Lerp(_teamColor, Color.white, t));
            ForEachRenderer(x => x.SetPropertyBlock(_flashPropertyBlock));
        }

        /// <summary>
        /// Only body and legs are toggled. Helmet and face stay visible while seated in a vehicle.
        /// </summary>
        private void SetBodyVisible(bool visible)
        {
            if (bodyRenderer)
            {
                bodyRenderer.enabled = visible;
            }

            if (legsRenderer)
            {
                legsRenderer.enabled = visible;
            }
        }

        /// <summary>
        /// Runs the action on each assigned renderer in the order helmet, face, body, legs.
        /// Unassigned ones are skipped, so every caller gets the same null handling.
        /// </summary>
        private void ForEachRenderer(System.Action<SkinnedMeshRenderer> action)
        {
            if (helmetRenderer)
            {
                action(helmetRenderer);
            }

            if (faceRenderer)
            {
                action(faceRenderer);
            }

            if (bodyRenderer)
            {
                action(bodyRenderer);
            }

            if (legsRenderer)
            {
                action(legsRenderer);
            }
        }


        public const string DefaultSkin = "Hellmet";

        /// <summary>
        /// Null, empty or whitespace ids fall back to the default skin.
        /// </summary>
        private static string SkinOrDefault(string skinId) =>
            string.IsNullOrWhiteSpace(skinId) ? DefaultSkin : skinId;

        public void ApplySkin(string helmet, string face, string body, string legs)
        {
            ApplySlot(helmetRenderer, helmet, LoadoutSlot.Helmet);
            ApplySlot(faceRenderer, face, LoadoutSlot.Face);
            ApplySlot(bodyRenderer, body, LoadoutSlot.Body);
            ApplySlot(legsRenderer, legs, LoadoutSlot.Legs);
        }

        // Fehlt das Mesh fuer einen Skin, wird der Standardskin genommen; fehlt auch dieser,
        // bleibt das bisherige Mesh stehen.
        private void ApplySlot(SkinnedMeshRenderer meshRenderer, string skinId, LoadoutSlot slot)
        {
            if (!meshRenderer)
            {
                return;
            }

            // Example: an unknown id "X" first tries "X" and then "Hellmet". A blank id goes
            // straight to "Hellmet" and is tried only once, because of the skin != DefaultSkin
            // check.
            string skin = SkinOrDefault(skinId);
            Mesh mesh = _skinProvider.GetMesh(skin, slot);
            if (!mesh && skin != DefaultSkin)
            {
                mesh = _skinProvider.GetMesh(DefaultSkin, slot);
            }

            if (mesh)
            {
                // inkl. Umriss-Submeshes (siehe OutlineMesh).
                meshRenderer.sharedMesh = OutlineMesh(mesh);
            }
        }

        private void TriggerHitFlash()
        {
            // The flash restarts from full strength even if one is already fading.
            _flashTimer = flashDuration;
            if (!hitParticlePrefab)
            {
                return;
            }

            // The effect spawns one meter above the figure's pivot.
            Vector3 effectPosition = transform.position + Vector3.up * 1f;
            GameObject effect = Instantiate(hitParticlePrefab, effectPosition, Quaternion.identity);
            const float Lifetime = 3f;
            if (effect.TryGetComponent(out ParticleSystem particles))
            {
                // Destroyed once the system has stopped emitting and its longest-living particle
                // has expired. Example: duration 1 s plus a maximum start lifetime of 2 s gives 3
                // s.
                float duration = particles.main.duration + particles.main.startLifetime.constantMax;
                Destroy(effect, duration);
            }
            else
            {
                // Without a ParticleSystem the effect is removed after the fixed 3 seconds.
                Destroy(effect, Lifetime);
            }
        }

        // Faerbt den "TeamColor"-Slot jedes Renderers und die Durchsichts-Materialien in der Teamfarbe.
        public void SetColor(Color color)
        {
            System.Action<SkinnedMeshRenderer> recolor = x =>
            {
                // Reading .materials gives the renderer its own instances, so recoloring one
                // figure leaves other figures with the same material untouched.
                Material[] materials = x.materials;
                if (materials.Length == 0)
                {
                    return;
                }

                // Found by name fragment, so an instance suffix on the name does not matter. A
                // renderer without such a slot keeps its colors.
                Material teamSlot =
                    materials.FirstOrDefault(n => n.name.Contains("TeamColor"));
                if (!teamSlot)
                {
                    return;
                }

                teamSlot.color = color;

                // HDR-Wert, damit der Glimmer Bloom ausloest.
                teamSlot.SetColor(EmissionColorId, color * teamEmissionIntensity);
            };
            ForEachRenderer(recolor);
            // Stored for the flash, which lerps back to this color, and for the super effect tint.
            _teamColor = color;
            ApplySilhouetteColor(color);
        }

        // SetActive statt Instantiate/Destroy: der Superhellmet-Effekt schaltet oft an und aus.
        private void ApplySuperVisuals(bool isSuper)
        {
            // Reset calls this with false, so a reused instance never starts with the effect
            // visible.
            superParticleEffect?.SetActive(isSuper);

            // The tint is only applied when switching on, using the team color current at that
            // moment.
            if (isSuper && superParticleColorTinter)
            {
                superParticleColorTinter.SetColor(_teamColor);
            }
        }

        // Jede Waffe im Prefab deaktiviert und die Arm-Rigs abgeschaltet -- ShowWeapon setzt danach
        // die richtige wieder aktiv.
        private void SetAllWeaponsFalse()
        {
            // The box rig is left alone here. Callers set boxRig.weight themselves.
            bazooka.SetActive(false);
            pistole.SetActive(false);
            granade.SetActive(false);
            mortar.SetActive(false);
            rifle.SetActive(false);
            shotgun.SetActive(false);

            bazookaRig.weight = 0;
            pistoleRig.weight = 0;
            rifleRig.weight = 0;
            shotgunRig.weight = 0;
        }

        // Aktiviert nur das Modell zum gefuehrten Waffentyp und schaltet, wo vorhanden, den
        // passenden Arm-Rig dazu.
        private void ShowWeapon(WeaponType type)
        {
            // Each weapon case only switches when its model is not already active, so calling this
            // on every state does not toggle rigs or models again.
            switch (type)
            {
                case WeaponType.None:
                    SetAllWeaponsFalse();
                    break;
                case WeaponType.Pistole:
                    if (!pistole.activeInHierarchy)
                    {
                        SetAllWeaponsFalse();
                        pistole.SetActive(true);
                        pistoleRig.weight = 1;
                    }

                    break;
                case WeaponType.Rifle:
                    if (!rifle.activeInHierarchy)
                    {
                        SetAllWeaponsFalse();
                        rifle.SetActive(true);
                        rifleRig.weight = 1;
                    }

                    break;
                // LaserRifle is shown with the bazooka model and rig.
                case WeaponType.LaserRifle:
                    if (!bazooka.activeInHierarchy)
                    {
                        SetAllWeaponsFalse();
                        bazooka.SetActive(true);
                        bazookaRig.weight = 1;
                    }

                    break;
                // Mortar and BoomerangGranade get no arm rig, so the arms stay unrigged for them.
                case WeaponType.Mortar:
                    if (!mortar.activeInHierarchy)
                    {
                        SetAllWeaponsFalse();
                        mortar.SetActive(true);
                    }

                    break;
                case WeaponType.Shotgun:
                    if (!shotgun.activeInHierarchy)
                    {
                        SetAllWeaponsFalse();
                        shotgun.SetActive(true);
                        shotgunRig.weight = 1;
                    }

                    break;
                case WeaponType.BoomerangGranade:
                    if (!granade.activeInHierarchy)
                    {
                        SetAllWeaponsFalse();
                        granade.SetActive(true);
                    }

                    break;
                default:
                    SetAllWeaponsFalse();
                    Debug.LogWarning($"[Hellmet] Kein Modell fuer {type} -- der Hellmet zeigt leere " +
                                     "Haende. Modell im Prefab ergaenzen und in ShowWeapon eintragen.");
                    break;
            }
        }

        public int Health { get; set; }

        public int Ammo { get; set; }

        public int BoxInRangeId { get; set; }

        /// <summary>
        /// The child that PositionSmoother moves. SetState turns smoothing on and off and sets the
        /// crushed scale on it.
        /// </summary>
        public PositionSmoother VisualObject => visualObject;

        /// <summary>
        /// Mirrors one simulation state onto the figure. It copies the AI fields, plays the pickup
        /// sound and toggles the super effect on change, and handles on-foot versus vehicle. It
        /// then chooses the weapon and box pose, flashes on lost health, updates the nameplate,
        /// smoothing and crushed scale.
        /// </summary>
        public void SetState(ElbeVotate elbeVotate)
        {
            // These AI values are copied from the simulation state without being changed.
            _baseStep = elbeVotate._hellmetAi._baseStep;
            _buildStep = elbeVotate._hellmetAi._buildStep;
            _boxInRangeId = elbeVotate._boxInRangeId;

            // How my buddy is doing at the Moment
            _look = elbeVotate._hellmetAi._look;
            _placementSpot = elbeVotate._hellmetAi._placementSpot;
            _targetNode = elbeVotate._hellmetAi._targetNode;
            _buildStepTimer = elbeVotate._hellmetAi._buildStepTimer;


            _combatTimer = elbeVotate._hellmetAi._combatTimer;
            _playerInAggroRange = elbeVotate._hellmetAi._playerInAggroRange;
            _combatState = elbeVotate._hellmetAi._combatState;

            // Any change of weapon type, including to None, plays the pickup sound once and
            // records the new type.
            if (_activeWeapon != elbeVotate._weaponType)
            {
                _audioManager.PlaySFX(pickupGunSound, transform.position);
                _activeWeapon = elbeVotate._weaponType;
            }

            if (_isSuper != elbeVotate._isSuper)
            {
                _isSuper = elbeVotate._isSuper;
                ApplySuperVisuals(_isSuper);
            }

            // Zu Fuss: Parent wieder weg und dem simulierten Bodenpunkt folgen. Der Ausstieg laeuft
            // als sichtbarer Sprung ab (siehe UpdateVehicleTransition).

            bool inVehicle = elbeVotate._vehicleId != 0;

            // The ground target is stored on every state, so a running exit jump lands on the
            // latest simulated position.
            if (!inVehicle)
            {
                hellmetAnimator.SetVelocity(elbeVotate._linearVelocity.FromVec3());
                _pendingGroundPosition = elbeVotate._position.FromVec3();
                _pendingGroundYaw = elbeVotate._yaw * Mathf.Rad2Deg;

                // Still parented means the figure just left a vehicle. The exit jump starts from
                // its current world pose, before unparenting.
                if (transform.parent)
                {
                    BeginVehicleTransition(false, transform.position, transform.rotation);
                    transform.SetParent(null);
                    SetBodyVisible(true);
                }

                // Outside a jump the figure snaps straight to the simulation. During a jump,
                // UpdateVehicleTransition owns the transform.
                if (_vehicleTransitionElapsed < 0f)
                {
                    transform.position = _pendingGroundPosition;
                    transform.rotation =
                        Quaternion.Euler(0f, _pendingGroundYaw, 0);
                }
            }
            // Im Panzer: Parent erst, wenn das Fahrzeug im Pool gefunden wird.
            else if (!transform.parent &&
                     ObjectPool.Instance.VehiclePool.TryGetById(elbeVotate._vehicleId, out VehicleScript vehicle) &&
                     vehicle)
            {
                // The seat point on the vehicle visual becomes the parent. The entry jump starts
                // from the figure's current world pose.
                Transform tray = vehicle.VisualObject.HellmetAttachPoint.transform;
                BeginVehicleTransition(true, transform.position, transform.rotation);
                transform.SetParent(tray);
                // The walk animation stops while seated, because the figure now follows the
                // vehicle.
                hellmetAnimator.StopAnimation();
            }

            // Carrying a box hides every weapon and turns on the box rig, on foot or in a vehicle.
            if (elbeVotate._carryingBoxId != 0)
            {
                SetAllWeaponsFalse();
                boxRig.weight = 1;
            }
            else if (elbeVotate._vehicleId == 0)
            {
                ShowWeapon(elbeVotate._weaponType);
                boxRig.weight = 0;
            }
            else
            {
                // Im Panzer keine Waffen am Hellmet zeigen.
                SetAllWeaponsFalse();
                boxRig.weight = 0;
            }

            // A None weapon hides every model even while a box is carried.
            if (elbeVotate._weaponType == WeaponType.None)
            {
                SetAllWeaponsFalse();
            }

            BoxInRangeId = elbeVotate._boxInRangeId;

            Ammo = elbeVotate._ammo;

            // Hit Detection is a function to see when suffers damage
            if (_previousHealth >= 0 && elbeVotate._health < _previousHealth)
            {
                // Fires only for a drop in health against a known baseline. A rise, such as
                // healing, just updates the baseline.
                TriggerHitFlash();
            }

            _previousHealth = elbeVotate._health;
            Health = elbeVotate._health;
            if (_nameplate)
            {
                // Example: health 40 shows as 0.4 on the nameplate.
                _nameplate.SetHealth(elbeVotate._health / MaxHellmetHealth);
            }

            // Position smoothing nur zu Fuss und ausserhalb eines Ein-/Ausstiegs.

            if (!visualObject.IsSmoothingPosition
                && elbeVotate._vehicleId == 0
                && _vehicleTransitionElapsed < 0f)
            {
                // Smoothing starts again only once on foot and after any exit jump has ended. When
                // a jump ends between states, it starts on the next SetState.
                visualObject.SetSmoothPosition(true);
            }

            // Seated figures follow their parent directly, so smoothing is switched off.
            if (visualObject.IsSmoothingPosition && elbeVotate._vehicleId != 0)
            {
                visualObject.SetSmoothPosition(false);
            }

            // Ueberfahrene Elbevo werden flachgedrueckt dargestellt.
            visualObject.transform.localScale = elbeVotate._isCrushed
                ? new Vector3(1.35f, 0.3f, 1.35f)
                : Vector3.one;
        }

        /// <summary>
        /// Called before reparenting, so the start pose is the world pose from just before the
        /// change.
        /// </summary>
        private void BeginVehicleTransition(bool isEntering, Vector3 startPosition, Quaternion startRotation)
        {
            _vehicleTransitionIsEntering = isEntering;
            _vehicleTransitionStartPosition = startPosition;
            _vehicleTransitionStartRotation = startRotation;
            _vehicleTransitionElapsed = 0f;
        }

        private void UpdateVehicleTransition()
        {
            // The minimum keeps a zero or negative duration from dividing by zero. Such a jump
            // then finishes on its first frame.
            float duration = Mathf.Max(vehicleTransitionDuration, 0.0001f);
            _vehicleTransitionElapsed += Time.deltaTime;
            float t = Mathf.Clamp01(_vehicleTransitionElapsed / duration);

            Vector3 targetPosition;
            Quaternion targetRotation;
            // An entry whose parent has disappeared is dropped, and the figure stays where it is.
            if (_vehicleTransitionIsEntering)
            {
                if (!transform.parent)
                {
                    _vehicleTransitionElapsed = -1f;
                    return;
                }

                // Read every frame, so the jump follows a vehicle that keeps moving.
                targetPosition = transform.parent.position;
                targetRotation = transform.parent.rotation;
            }
            else
            {
                targetPosition = _pendingGroundPosition;
                targetRotation = Quaternion.Euler(0f, _pendingGroundYaw, 0f);
            }

            // Smoothstep eases in and out. Example: t = 0.25 gives 0.15625, and t = 0.5 gives 0.5.
            float smoothedT = t * t * (3f - 2f * t);
            // Sprungbogen, am Anfang und Ende null, in der Mitte vehicleTransitionArcHeight hoch.
            Vector3 arc = Vector3.up * (vehicleTransitionArcHeight * 4f * t * (1f - t));
            // At t = 0.5 the arc term is 4 × 0.5 × 0.5 = 1 times the arc height, so the default
            // arc is 1 m at mid-jump and 0 at both ends.
            transform.position =
                Vector3.Lerp(_vehicleTransitionStartPosition, targetPosition, smoothedT) + arc;
            transform.rotation =
                Quaternion.Slerp(_vehicleTransitionStartRotation, targetRotation, smoothedT);

            if (t < 1f)
            {
                return;
            }

            // The jump is over, and the final pose is snapped exactly so no interpolation
            // remainder is left.
            _vehicleTransitionElapsed = -1f;
            if (_vehicleTransitionIsEntering)
            {
                // Seated exactly on the attach point, with body and legs hidden.
                transform.localPosition = Vector3.zero;
                transform.localRotation = Quaternion.identity;
                SetBodyVisible(false);
            }
            else
            {
                transform.position = _pendingGroundPosition;
                transform.rotation =
                    Quaternion.Euler(0f, _pendingGroundYaw, 0);
            }
        }

        /// <summary>
        /// Plays the melee swing sound at the figure, then hands the hit over to the animator.
        /// </summary>
        public void DoMeleeHit()
        {
            _audioManager.PlaySFX(meleeSounds, transform.position);
            hellmetAnimator.DoMeleeHit();
        }

        /// <summary>
        /// Float, so integer health divided by it gives a fraction between 0 and 1.
        /// </summary>
        private const float MaxHellmetHealth = 100f;

        /// <summary>
        /// Added in Awake, so each instance has its own nameplate.
        /// </summary>
        private HellmetNameplate _nameplate;

        private bool _vehicleTransitionIsEntering;
        private Vector3 _vehicleTransitionStartPosition;
        private Quaternion _vehicleTransitionStartRotation;
        /// <summary>
        /// Latest simulated ground pose in degrees. The exit jump aims for it and snaps to it at
        /// the end.
        /// </summary>
        private Vector3 _pendingGroundPosition;
        private float _pendingGroundYaw;
        /// <summary>
        /// Number of occlusion copies per renderer, fixed in Awake. It is 0 when none are attached,
        /// and the outline methods then return early.
        /// </summary>
        private int _occlusionMaterialCount;

        /// <summary>
        /// Mirror of the simulation's hellmet AI state, refreshed by each SetState.
        /// </summary>
        private BaseMoveStep _baseStep;
        private BuildStep _buildStep;
        private CombatState _combatState;
        private int _boxInRangeId;
        private int _targetBoxId;
        private System.Numerics.Vector2 _look;
        private System.Numerics.Vector2 _placementSpot;
        private System.Numerics.Vector2 _targetNode;
        private float _buildStepTimer;
        private float _combatTimer;
        private bool _playerInAggroRange;
        /// <summary>
        /// Weapon type last seen, used to detect changes for the pickup sound.
        /// </summary>
        private WeaponType _activeWeapon;
    }
}
