/*
 * Destroys its GameObject _timeToDestroy seconds (5 by default) after Awake.
 */
using UnityEngine;

namespace Elbevo.Game
{
    public class SelfDestruct : MonoBehaviour
    {
        [SerializeField] private float _timeToDestroy = 5f;

        void Awake()
        {
            Invoke("DoDestroy", _timeToDestroy);
        }
    
        private void DoDestroy()
        {
            if (gameObject)
            {
                Destroy(gameObject);
            }
        }
    }
}
