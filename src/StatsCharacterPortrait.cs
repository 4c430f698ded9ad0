using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace CyveTix
{
    // A picture of the player's character for the Stats character card. A copy of the player
    // prefab is dressed in the live player's look on a hidden stage far below the world, rendered
    // once by an offscreen camera into a RenderTexture and read back into a texture. The shot is
    // cached and reused until the character's look changes.
    internal static class StatsCharacterPortrait
    {
        /// <summary>
        /// Only the rig's camera and light see this layer, and the world's sun is masked off it for
        /// the duration of a shot. Every object of the stage model must be on it, or the camera
        /// will not draw it.
        /// </summary>
        private const int Layer = 31;
        /// <summary>
        /// The render target and the read-back texture are both Size by Size, and the ReadPixels
        /// rect depends on that.
        /// </summary>
        private const int Size = 128;
        /// <summary>
        /// A shot fires in the first LateUpdate at least this many frames after Dress. With 2, a
        /// dress on frame N shoots on frame N+2.
        /// </summary>
        private const int SettleFrames = 2;

        // Half-turn placement: the body stays down the camera's axis so its silhouette fills the
        // square, while the model's face and chest swing toward the camera, which sits up at head
        // height. The turn is small so the body still reads as head-on.
        private const float CameraYaw = 205f;
        /// <summary>
        /// At 1.15 with a 22° vertical field of view, the frame is about 2 × 1.15 × tan 11° ≈ 0.45
        /// units tall around the head centre.
        /// </summary>
        private const float CameraDistance = 1.15f;
        private const float CameraFieldOfView = 22f;

        /// <summary>
        /// The rig sits here so the stage model stays apart from anything the player can see in the
        /// world.
        /// </summary>
        private static readonly Vector3 Stage = new Vector3(0f, -10000f, 0f);
        /// <summary>
        /// The camera aims this far above the head bone rather than at the bone's own origin.
        /// </summary>
        private static readonly Vector3 HeadCenterOffset = new Vector3(0f, 0.08f, 0f);
        private static readonly Color SunColor = new Color(1.15f, 1.02f, 0.85f);
        private static readonly Vector3 SunDirection = new Vector3(-0.4f, -0.6f, -0.7f).normalized;
        /// <summary>
        /// Applied with flat ambient mode, and only while the portrait camera renders.
        /// </summary>
        private static readonly Color AmbientColor = new Color(0.42f, 0.38f, 0.34f);
        private static readonly Color Backdrop = new Color(0.12f, 0.09f, 0.06f, 1f);

        private static readonly int WetId = Shader.PropertyToID("_Wet");

        /// <summary>
        /// Everything that changes the picture. Equality between two looks decides whether the
        /// cached shot is reused. Skin and hair colour use Unity's Vector3 ==, so near-equal
        /// colours count as the same.
        /// </summary>
        private struct Look : IEquatable<Look>
        {
            public int Model;
            public Vector3 Skin;
            public Vector3 HairColor;
            public int Hair;
            public int Beard;
            public int Helmet;
            public int Chest;
            public int Shoulder;
            public int ShoulderVar;
            public int ShoulderQual;

            public bool Equals(Look other)
            {
                return Model == other.Model && Hair == other.Hair && Beard == other.Beard &&
                    Helmet == other.Helmet && Chest == other.Chest && Shoulder == other.Shoulder &&
                    ShoulderVar == other.ShoulderVar && ShoulderQual == other.ShoulderQual &&
                    Skin == other.Skin && HairColor == other.HairColor;
            }
        }

        private static GameObject _rig;
        private static PortraitRunner _runner;
        private static GameObject _model;
        private static VisEquipment _vis;
        private static Animator _animator;
        private static Transform _head;
        private static Camera _camera;
        private static Light _light;
        private static RenderTexture _target;
        private static Texture2D _cached;
        /// <summary>
        /// The look that _cached was rendered from. It is meaningful only while _cached is not
        /// null.
        /// </summary>
        private static Look _cachedLook;
        /// <summary>
        /// The look the stage model is dressed in right now. It becomes _cachedLook once that shot
        /// is taken.
        /// </summary>
        private static Look _pendingLook;
        /// <summary>
        /// True from Dress until Shoot completes. While it is false, Step turns the runner off.
        /// </summary>
        private static bool _shooting;
        private static int _dressedFrame;

        // What's worn right now, so the cached picture is thrown away rather than shown when the
        // player re-dresses between opens.
        private static readonly FieldInfo SkinField = AccessTools.Field(typeof(Player), "m_skinColor");
        private static readonly FieldInfo HairHash = AccessTools.Field(typeof(VisEquipment), "m_hairItem");
        private static readonly FieldInfo BeardHash = AccessTools.Field(typeof(VisEquipment), "m_beardItem");
        private static readonly FieldInfo HelmetHash = AccessTools.Field(typeof(VisEquipment), "m_helmetItem");
        private static readonly FieldInfo ChestHash = AccessTools.Field(typeof(VisEquipment), "m_chestItem");
        private static readonly FieldInfo ShoulderHash = AccessTools.Field(typeof(VisEquipment), "m_shoulderItem");
        private static readonly FieldInfo ShoulderVariant = AccessTools.Field(typeof(VisEquipment), "m_shoulderItemVariant");
        private static readonly FieldInfo ShoulderQuality = AccessTools.Field(typeof(VisEquipment), "m_shoulderItemQuality");

        /// <summary>
        /// Waiters for the pending shot. They all receive the same texture and are cleared once it
        /// is delivered.
        /// </summary>
        private static readonly List<Action<Texture2D>> _callbacks = new List<Action<Texture2D>>();

        /// <summary>The shot from an earlier open, if nothing changed about the character since.</summary>
        public static bool TryGet(Player player, out Texture2D texture)
        {
            texture = null;
            if (player == null || _cached == null)
            {
                return false;
            }

            if (!_cachedLook.Equals(ReadLook(player)))
            {
                return false;
            }

            texture = _cached;
            return true;
        }

        /// <summary>
        /// Asks for a shot of the player. The callback gets the cached texture at once when the
        /// look is unchanged; otherwise the stage model is dressed, left to settle for a few
        /// frames and rendered, and the callback runs with the new texture.
        /// </summary>
        public static bool Request(Player player, Action<Texture2D> onReady)
        {
            if (player == null || ZNet.instance == null || ZNet.instance.IsDedicated())
            {
                return false;
            }

            Look look = ReadLook(player);
            // On a cache hit the callback runs synchronously, before Request returns.
            if (_cached != null && _cachedLook.Equals(look))
            {
                if (onReady != null)
                {
                    onReady.Invoke(_cached);
                }

                return true;
            }

            if (onReady != null)
            {
                // The callback is queued before the checks below, so a shot already in progress
                // delivers to it as well.
                _callbacks.Add(onReady);
            }

            // Already dressed for this exact look — the pending shot belongs to it too.
            if (_shooting && _pendingLook.Equals(look))
            {
                return true;
            }

            if (!EnsureRig())
            {
                // A rig failure drops every queued callback, including those from earlier requests
                // that are still waiting.
                _callbacks.Clear();
                return false;
            }

            // If the look changed during a shot, the model is re-dressed and the settle count
            // restarts. Callbacks already queued then get the newer shot.
            Dress(look);
            _runner.enabled = true;
            return true;
        }

        // Advances the shot one step. Driven from the rig's PortraitRunner in LateUpdate; the
        // model is updated for a few frames after dressing before the camera fires.
        internal static void Step()
        {
            if (!_shooting)
            {
                if (_runner != null)
                {
                    _runner.enabled = false;
                }

                return;
            }

            // Between dressing and the shot, VisEquipment keeps applying the new items and
            // colours.
            if (Time.frameCount - _dressedFrame < SettleFrames)
            {
                if (_vis != null)
                {
                    _vis.CustomUpdate(0f, Time.time);
                }

                return;
            }

            Shoot();
        }

        private static Look ReadLook(Player player)
        {
            VisEquipment vis = player.GetComponent<VisEquipment>();
            Look look = new Look();
            look.Model = player.GetPlayerModel();
            // When the field is missing or not a Vector3, the skin stays zero.
            if (SkinField != null && SkinField.GetValue(player) is Vector3 skin)
            {
                look.Skin = skin;
            }

            look.HairColor = player.GetHairColor();
            // Without VisEquipment, every item hash stays 0, which still counts as a valid look.
            if (vis == null)
            {
                return look;
            }

            look.Hair = IntField(HairHash, vis);
            look.Beard = IntField(BeardHash, vis);
            look.Helmet = IntField(HelmetHash, vis);
            look.Chest = IntField(ChestHash, vis);
            // The game keeps the worn shoulder item by name, so its hash stands for it.
            look.Shoulder = ShoulderHash?.GetValue(vis) is string shoulder ? shoulder.GetStableHashCode() : IntField(ShoulderHash, vis);
            look.ShoulderVar = IntField(ShoulderVariant, vis);
            look.ShoulderQual = IntField(ShoulderQuality, vis);
            return look;
        }

        private static int IntField(FieldInfo field, object target)
        {
            if (field == null || target == null)
            {
                return 0;
            }

            return field.GetValue(target) is int value ? value : 0;
        }

        private static void Dress(Look look)
        {
            // The pending look and the frame are set before dressing, so Step times the settle
            // from this frame.
            _pendingLook = look;
            _shooting = true;
            _dressedFrame = Time.frameCount;
            _vis.SetModel(look.Model);
            _vis.SetSkinColor(look.Skin);
            _vis.SetHairColor(look.HairColor);
            _vis.SetHairItem(look.Hair);
            _vis.SetBeardItem(look.Beard);
            _vis.SetHelmetItem(look.Helmet);
            _vis.SetChestItem(look.Chest);
            _vis.SetShoulderItem(look.Shoulder, look.ShoulderVar, look.ShoulderQual);
            _model.SetActive(true);
            // Playing the state and then updating by zero time poses the rig at once, rather than
            // on the next animator tick.
            _animator.Play("Movement");
            _animator.Update(0f);
            _vis.CustomUpdate(0f, Time.time);
        }

        private static void Shoot()
        {
            // The layer is reapplied because children added since EnsureRig, such as items
            // attached while dressing, must also be seen by the camera.
            SetLayer(_model.transform);
            Quaternion rotation = Quaternion.Euler(0f, CameraYaw, 0f);
            Vector3 headCenter = _head.position + HeadCenterOffset;
            // The camera stands CameraDistance behind the head along the yaw. At 205° it is offset
            // by about (0.49, 0, 1.04) from the head centre and looks back at it.
            _camera.transform.SetPositionAndRotation(
                headCenter - (rotation * Vector3.forward) * CameraDistance,
                rotation);

            Light dirLight = EnvMan.instance != null ? EnvMan.instance.m_dirLight : null;
            // This is only meaningful when dirLight exists. It is restored in the finally block
            // below.
            int savedCulling = dirLight != null ? dirLight.cullingMask : 0;

            // Light the stage only with the rig's own light: the world's sun is kept off the
            // portrait layer, fog is off and the ambient is flat. Everything is put back afterwards.
            bool savedFog = RenderSettings.fog;
            AmbientMode savedMode = RenderSettings.ambientMode;
            Color savedAmbient = RenderSettings.ambientLight;
            float savedWet = Shader.GetGlobalFloat(WetId);
            try
            {
                _light.gameObject.SetActive(true);
                if (dirLight != null)
                {
                    // Clears bit 31 so the world's sun adds nothing to the portrait.
                    dirLight.cullingMask = dirLight.cullingMask & ~(1 << Layer);
                }

                RenderSettings.fog = false;
                RenderSettings.ambientMode = AmbientMode.Flat;
                RenderSettings.ambientLight = AmbientColor;

                // Render the model dry, whatever the weather.
                Shader.SetGlobalFloat(WetId, 0f);
                // The render happens synchronously while the overrides are in place. The camera
                // never renders on its own.
                _camera.Render();
            }
            finally
            {
                _light.gameObject.SetActive(false);
                if (dirLight != null)
                {
                    dirLight.cullingMask = savedCulling;
                }

                RenderSettings.fog = savedFog;
                RenderSettings.ambientMode = savedMode;
                RenderSettings.ambientLight = savedAmbient;
                Shader.SetGlobalFloat(WetId, savedWet);
                // The model is hidden again even if Render throws. Dress shows it for the next
                // shot.
                _model.SetActive(false);
            }

            RenderTexture prior = RenderTexture.active;
            Texture2D shot = new Texture2D(Size, Size, TextureFormat.RGBA32, false);
            shot.name = "TalmeVik_CharPortrait";
            RenderTexture.active = _target;
            shot.ReadPixels(new Rect(0f, 0f, Size, Size), 0, 0, false);
            // Making the texture no longer readable drops its CPU copy. Callers cannot read its
            // pixels back afterwards.
            shot.Apply(false, true);
            RenderTexture.active = prior;

            _shooting = false;
            // The previous shot is destroyed here, so anyone still holding it is left with a
            // destroyed texture.
            if (_cached != null && _cached != shot)
            {
                Object.Destroy(_cached);
            }

            _cached = shot;
            _cachedLook = _pendingLook;
            // The list is copied and cleared first, so a callback that calls Request again does
            // not change the list being looped over.
            Action<Texture2D>[] callbacks = _callbacks.ToArray();
            _callbacks.Clear();
            if (_runner != null)
            {
                _runner.enabled = false;
            }

            foreach (Action<Texture2D> callback in callbacks)
            {
                // A throwing callback is logged and skipped, so the remaining ones still receive
                // the shot.
                try
                {
                    callback?.Invoke(shot);
                }
                catch (Exception ex)
                {
                    Debug.LogWarning("[CyveTix] A portrait callback failed: " + ex.Message);
                }
            }
        }

        private static bool EnsureRig()
        {
            if (_rig != null)
            {
                // An existing rig counts only while its key parts are still alive. A destroyed
                // part is not rebuilt.
                return _vis != null && _camera != null && _head != null;
            }

            GameObject prefab = Game.instance != null ? Game.instance.m_playerPrefab : null;
            if (prefab == null)
            {
                return false;
            }

            _rig = new GameObject("CyveTix_PortraitStudio");
            _rig.transform.position = Stage;

            bool priorInit = ZNetView.m_forceDisableInit;
            // Keeps the copy's network view from initialising. The previous flag is restored even
            // if Instantiate throws.
            ZNetView.m_forceDisableInit = true;
            try
            {
                _model = Object.Instantiate(prefab, Stage, Quaternion.identity, _rig.transform);
            }
            finally
            {
                ZNetView.m_forceDisableInit = priorInit;
            }

            // A copy of the player must not join the live character registries, must not settle
            // onto the ground under the stage, and must not think or animate on its own — the mod
            // drives every one of its poses by hand.
            Player puppet = _model.GetComponent<Player>();
            if (puppet != null)
            {
                Player.GetAllPlayers().Remove(puppet);
                Character.GetAllCharacters().Remove(puppet);
            }

            Rigidbody body = _model.GetComponent<Rigidbody>();
            if (body != null)
            {
                Object.Destroy(body);
            }

            // VisEquipment alone stays enabled, because Dress and Step drive it directly.
            foreach (MonoBehaviour behaviour in _model.GetComponents<MonoBehaviour>())
            {
                if (!(behaviour is VisEquipment))
                {
                    behaviour.enabled = false;
                }
            }

            foreach (CharacterAnimEvent animEvent in _model.GetComponentsInChildren<CharacterAnimEvent>(true))
            {
                animEvent.enabled = false;
            }

            _vis = _model.GetComponent<VisEquipment>();
            _animator = _model.GetComponentInChildren<Animator>();
            if (_vis == null || _animator == null)
            {
                // The half-built rig is destroyed and the reference cleared, so a later request
                // retries from scratch.
                Object.Destroy(_rig);
                _rig = null;
                return false;
            }

            _animator.updateMode = AnimatorUpdateMode.Normal;
            // Always animate, because the only camera that sees the model is disabled and renders
            // by hand.
            _animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            foreach (SkinnedMeshRenderer renderer in _model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                // Bounds are recomputed from the pose so the skinned meshes are not culled on a
                // stale box.
                renderer.updateWhenOffscreen = true;
            }

            _head = Utils.GetBoneTransform(_animator, HumanBodyBones.Head);
            if (_head == null)
            {
                Object.Destroy(_rig);
                _rig = null;
                return false;
            }

            SetLayer(_model.transform);
            _model.SetActive(false);

            // The target of a rig lost with its scene goes with it. A 16-bit depth buffer so the
            // model's own faces sort correctly.
            if (_target != null) Object.Destroy(_target);
            _target = new RenderTexture(Size, Size, 16, RenderTextureFormat.ARGB32);
            _target.name = "TalmeVik_PortraitTarget";

            GameObject cameraObject = new GameObject("Camera");
            cameraObject.transform.SetParent(_rig.transform, false);
            _camera = cameraObject.AddComponent<Camera>();
            // Disabled so it renders only when Shoot calls Render.
            _camera.enabled = false;
            _camera.cullingMask = 1 << Layer;
            _camera.clearFlags = CameraClearFlags.SolidColor;
            _camera.backgroundColor = Backdrop;
            _camera.renderingPath = RenderingPath.Forward;
            _camera.allowHDR = false;
            _camera.allowMSAA = false;
            _camera.fieldOfView = CameraFieldOfView;
            _camera.nearClipPlane = 0.05f;
            // The clip range comfortably holds a head 1.15 units away while excluding anything far
            // behind it.
            _camera.farClipPlane = 5f;
            _camera.targetTexture = _target;

            GameObject lightObject = new GameObject("Light");
            lightObject.transform.SetParent(_rig.transform, false);
            lightObject.transform.rotation = Quaternion.LookRotation(SunDirection);
            _light = lightObject.AddComponent<Light>();
            _light.type = LightType.Directional;
            _light.color = SunColor;
            _light.intensity = 1f;
            _light.shadows = LightShadows.None;
            _light.cullingMask = 1 << Layer;
            // The light stays off except during a shot, so it never lights anything else on layer
            // 31.
            lightObject.SetActive(false);

            _runner = _rig.AddComponent<PortraitRunner>();
            _runner.enabled = false;
            return true;
        }

        private static void SetLayer(Transform root)
        {
            root.gameObject.layer = Layer;
            for (int i = 0; i < root.childCount; i++)
            {
                SetLayer(root.GetChild(i));
            }
        }

        private sealed class PortraitRunner : MonoBehaviour
        {
            private void LateUpdate()
            {
                Step();
            }
        }
    }
}
