/*
 * Shows a base's construction platform. Init places it at map height on the construction-surface
 * coordinates and colours it with the team colour, or with destroyedColor if the state already
 * marks it destroyed. SetState writes the material only when the destroyed flag differs from the
 * cached one, and it can switch the colour in either direction. Reset puts the transform back to a
 * neutral pose and hides the object for reuse from the pool.
 */
using Elbevo.Core.ECS.Entities;
using UnityEngine;

namespace Elbevo.Game.Gameplay
{
    public class BaseManager : MonoBehaviour, IPoolObject<BaseState>
    {
        [SerializeField] private MeshRenderer surface;

        [Tooltip("Farbe der Bauplattform, sobald das Basis-Haus gefallen ist.")]
        [SerializeField] private Color destroyedColor = new(0.35f, 0.35f, 0.35f);

        // Die Plattform bleibt nach der Zerstoerung sichtbar und wechselt nur die Farbe.
        // Die Teamfarbe wird gecacht, damit SetState keine Farbe erneut raten muss.
        private Color _teamColor;
        private bool _surfaceDestroyed;

        public void Reset()
        {
            // The pose and flag are cleared so that a reused instance does not carry over the
            // previous base's placement or destroyed state.
            transform.position = Vector3.zero;
            transform.rotation = Quaternion.identity;
            transform.localScale = Vector3.one;
            _surfaceDestroyed = false;
            gameObject.SetActive(false);
        }

        public void Init(BaseState baseState, Core.ECS.Entities.World world)
        {
            var height = world.GetMapHeight(baseState._constructionSurface._x, baseState._constructionSurface._y);
            transform.position = new Vector3(
                baseState._constructionSurface._x,
                height,
                baseState._constructionSurface._y);

            // Same indexing as the house: id 1 maps to colors[0].
            _teamColor = MatchData.Instance.colors[baseState._id - 1];
            _surfaceDestroyed = baseState._constructionSurfaceDestroyed;
            surface.material.color = _surfaceDestroyed ? destroyedColor : _teamColor;
        }

        public void SetState(BaseState baseState)
        {
            // Comparing against the cached flag means the material colour is written only when it
            // actually changes, not on every state update.
            if (baseState._constructionSurfaceDestroyed == _surfaceDestroyed)
                return;

            _surfaceDestroyed = baseState._constructionSurfaceDestroyed;
            surface.material.color = _surfaceDestroyed ? destroyedColor : _teamColor;
        }
    }
}
