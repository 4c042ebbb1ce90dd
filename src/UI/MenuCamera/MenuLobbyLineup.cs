using System.Collections.Generic;
using System.Linq;
using Elbevo.Game.Gameplay.Hellmet;
using Elbevo.Services.Interfaces;
using Elbevo.Services.Models.GameApi;
using Reflex.Attributes;
using Reflex.Core;
using Reflex.Injectors;
using UnityEngine;

namespace Elbevo.UI.MenuCamera
{
    /// <summary>
    /// Die Figurenreihe auf der Lobby-Buehne: je menschlichem Mitspieler eine Figur in seinem
    /// Skin, Platz fuer Platz. Ueberzaehlige Spieler bekommen keine Figur.
    /// </summary>
    public class MenuLobbyLineup : MonoBehaviour
    {
        [Inject] private IMatchFlow _matchFlow;
        [Inject] private Container _container;

        [SerializeField] private HellmetController figurePrefab;
        [SerializeField] private Transform[] spots = new Transform[0];

        private readonly List<HellmetController> _figures = new List<HellmetController>();
        private List<SkinDataDto> _skins = new List<SkinDataDto>();

        // Erst in Start: der ScreenManager (ueber den UIManager, angemeldet in Awake) leert die
        // Reihe bei jedem Lobby-Update, und danach kommt dieser Aufruf.
        private void Start()
        {
            _matchFlow.OnLobbyStateChanged += OnLobbyStateChanged;
        }

        private void OnDestroy()
        {
            _matchFlow.OnLobbyStateChanged -= OnLobbyStateChanged;
        }

        private void OnLobbyStateChanged(LobbyStateDto state)
        {
            _skins = state?.Players?.Select(p => p.Skin ?? new SkinDataDto()).ToList() ?? new List<SkinDataDto>();
        }

        public void Clear()
        {
            foreach (var figure in _figures)
            {
                if (figure) Destroy(figure.gameObject);
            }
            _figures.Clear();
            _skins = new List<SkinDataDto>();
        }

        private void LateUpdate()
        {
            while (figurePrefab && _figures.Count < Mathf.Min(_skins.Count, spots.Length))
            {
                var figure = Instantiate(figurePrefab, spots[_figures.Count]);
                figure.OcclusionOutlineEnabled = false;
                GameObjectInjector.InjectRecursive(figure.gameObject, _container);
                var skin = _skins[_figures.Count];
                figure.ApplySkin(skin.Helmet, skin.Face, skin.Body, skin.Legs);
                _figures.Add(figure);
            }
        }
    }
}
