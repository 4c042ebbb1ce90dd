/*
 * Renders a preview object, parented under an anchor, through its own camera into a RenderTexture,
 * and moves that camera to frame the whole body or one loadout slot. Awake records the camera's
 * local position as the base that FocusOn adds an offset to. The texture is either assigned in the
 * Inspector, where it is used as is and never destroyed here, or created by EnsureTexture, which
 * owns it, replaces it on a size change and destroys it in OnDestroy.
 */
using System;
using Elbevo.Services;
using UnityEngine;

namespace Elbevo.UI.Preview
{
	public class SkinPreviewRig : MonoBehaviour
	{
		[Serializable]
		public struct SlotFocus
		{
			public LoadoutSlot slot;
			public Vector3 cameraOffset;
		}

		[SerializeField]
		private Camera previewCamera;
		[Tooltip("Leer lassen, damit die Instanz sich beim Start ihre eigene RenderTexture erzeugt (siehe EnsureTexture) -- z.B. fuer Grid-Karten. Nur fuer eine einzelne, dauerhaft im Editor vorbereitete Vorschau (z.B. der Hellmet im Hauptmenue) hier eine feste Textur eintragen.")]
		[SerializeField]
		private RenderTexture targetTexture;
		[Header("Nur falls targetTexture leer ist")]
		[Tooltip("Rueckfallgroesse. Wer die Vorschau in eine UI-Flaeche haengt, sollte stattdessen EnsureTexture() mit deren Seitenverhaeltnis aufrufen -- sonst zerrt UI Toolkit das Bild auf die Elementgroesse.")]
		[SerializeField]
		private Vector2Int fallbackTextureSize = new Vector2Int(256, 256);
		[SerializeField]
		private int antiAliasing = 4;
		[Tooltip("Kameraversatz beim Fokussieren eines einzelnen Koerperteils (Loadout), jeweils GEGENUEBER der im Prefab hinterlegten Kameraposition. Ohne Eintrag bleibt es bei dieser.")]
		[SerializeField]
		private SlotFocus[] slotFocus = new SlotFocus[4]
		{
			new SlotFocus
			{
				slot = LoadoutSlot.Helmet
			},
			new SlotFocus
			{
				slot = LoadoutSlot.Face
			},
			new SlotFocus
			{
				slot = LoadoutSlot.Body
			},
			new SlotFocus
			{
				slot = LoadoutSlot.Legs
			}
		};
		[Tooltip("Anker, an dem der Vorschau-Hellmet haengt (GameObjectSpot).")]
		[SerializeField]
		private Transform anchor;
		[Tooltip("Kameraversatz fuer die Ganzkoerperansicht (FocusOn ohne Slot, also der Shop) -- GEGENUEBER der im Prefab hinterlegten Kameraposition. Bei 0 bleibt es genau bei dieser.")]
		[SerializeField]
		private Vector3 fullBodyCameraOffset;
		/// <summary>
		/// True only while targetTexture was created by EnsureTexture; ReleaseOwnTexture checks it
		/// so an Inspector-assigned texture is never released or destroyed.
		/// </summary>
		private bool _ownsTexture;
		private Vector3 _cameraBasePosition;

		public RenderTexture RenderTexture
		{
			get
			{
				// Lazily creates a texture of fallbackTextureSize on the first read when none is
				// assigned or created yet.
				if (!targetTexture)
				{
					EnsureTexture(fallbackTextureSize.x, fallbackTextureSize.y);
				}
				return targetTexture;
			}
		}

		private void Awake()
		{
			if (!previewCamera)
			{
				return;
			}
			_cameraBasePosition = previewCamera.transform.localPosition;
			if (targetTexture)
			{
				previewCamera.targetTexture = targetTexture;
			}
		}

		public void EnsureTexture(int width, int height)
		{
			width = Mathf.Max(1, width);
			height = Mathf.Max(1, height);
			// An assigned texture is kept whatever size is asked for; an owned one is reused only
			// on an exact size match, so an owned 256x256 texture with a 512x256 request is
			// released and replaced.
			if (targetTexture && (!_ownsTexture || (targetTexture.width == width && targetTexture.height == height)))
			{
				return;
			}
			ReleaseOwnTexture();
			targetTexture = new RenderTexture(width, height, 24, RenderTextureFormat.ARGB32)
			{
				antiAliasing = Mathf.Max(1, antiAliasing),
				name = base.name + " (Skin Preview)"
			};
			_ownsTexture = true;
			if (previewCamera)
			{
				previewCamera.targetTexture = targetTexture;
			}
		}

		public void SetTarget(GameObject target)
		{
			if (target && anchor)
			{
				target.transform.SetParent(anchor, worldPositionStays: false);
				target.transform.localPosition = Vector3.zero;
				target.transform.localRotation = Quaternion.identity;
			}
		}

		public void FocusOn(LoadoutSlot? slot)
		{
			if (previewCamera)
			{
				// Position is set from the stored base each time, not added to the current one, so
				// repeated calls do not drift.
				previewCamera.transform.localPosition = _cameraBasePosition + OffsetFor(slot);
			}
		}

		private Vector3 OffsetFor(LoadoutSlot? slot)
		{
			if (!slot.HasValue)
			{
				return fullBodyCameraOffset;
			}
			if (slotFocus == null)
			{
				return Vector3.zero;
			}
			for (int i = 0; i < slotFocus.Length; i++)
			{
				SlotFocus focus = slotFocus[i];
				// The first entry for a slot wins; later duplicates are ignored, and a slot with
				// no entry falls back to a zero offset.
				if (focus.slot == slot)
				{
					return focus.cameraOffset;
				}
			}
			return Vector3.zero;
		}

		private void OnDestroy()
		{
			ReleaseOwnTexture();
		}

		private void ReleaseOwnTexture()
		{
			if (_ownsTexture && targetTexture)
			{
				targetTexture.Release();
				UnityEngine.Object.Destroy(targetTexture);
				targetTexture = null;
				_ownsTexture = false;
			}
		}
	}
}
