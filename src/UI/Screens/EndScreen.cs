/*
 * Shows the end-of-match panel with a headline, a reason line and a ranked score list, then moves
 * focus to the quit button. Awake caches the elements by name, hides the panel and wires the quit
 * button to onQuit. ShowResult and ShowScreen rely on those cached fields, so they can only be
 * called after Awake. HideScreen is the only way to hide the panel again.
 */
using Elbevo.Core.Networking.Types.Lobby;
using Elbevo.Game;
using Elbevo.Networking.Sessions;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UIElements;

namespace Elbevo.UI.Screens
{
    /// <summary>
    /// Awake reads the UIDocument's root, so the component is required alongside.
    /// </summary>
    [RequireComponent(typeof(UIDocument))]
    public class EndScreen : MonoBehaviour
    {
        /// <summary>
        /// Raised when the quit button is clicked; what quitting means is left to the listeners.
        /// </summary>
        [SerializeField] public UnityEvent onQuit;
        
        // Cached references
        VisualElement _root;
        VisualElement _endScreen;
        VisualElement _scoreList;
        Label _labelText;
        Label _reasonText;
        Button _quitButton;
        
        /// <summary>
        /// Zeigt das Partie-Ergebnis
        /// </summary>
        public void ShowResult(MatchResult result, int localPlayerId)
        {
            _labelText.text = GetHeadline(result, localPlayerId);
            _reasonText.text = GetReason(result);

            // The score list is cleared and rebuilt on every call.
            BuildScoreList(result, localPlayerId);

            _endScreen.style.display = DisplayStyle.Flex;
            FocusQuitButton();
        }

        /// <summary>
        /// Zeigt einen einzelnen Hinweistext
        /// </summary>
        public void ShowScreen(string text)
        {
            _labelText.text = text;
            _reasonText.text = string.Empty;
            // Clears rows left over from an earlier result.
            _scoreList.Clear();
            _endScreen.style.display = DisplayStyle.Flex;
            FocusQuitButton();
        }

        public void HideScreen()
        {
            _endScreen.style.display = DisplayStyle.None;
        }

        // Fokus erst im naechsten Scheduler-Durchlauf setzen, nachdem UI Toolkit den
        // Bildschirm eingeblendet hat, und nur wenn er dann noch sichtbar ist
        void FocusQuitButton()
        {
            // Execute with no delay runs on the next scheduler pass. The display check skips
            // focusing if HideScreen ran in between.
            _quitButton.schedule.Execute(() =>
            {
                if (_endScreen.resolvedStyle.display != DisplayStyle.None)
                    _quitButton.Focus();
            });
        }
        
        static string GetHeadline(MatchResult result, int localPlayerId)
        {
            // A draw is checked first, so WinnerId is not consulted on a draw.
            if (result.IsDraw)
                return "UNENTSCHIEDEN";
            // WinnerId is compared with the same ids that appear as _baseId in the score rows.
            return result.WinnerId == localPlayerId ? "SIEG!" : "NIEDERLAGE";
        }

        /// <summary>
        /// Only TimeUp uses IsDraw to pick its text; any other reason gives an empty line.
        /// </summary>
        static string GetReason(MatchResult result) => result.Reason switch
        {
            EndGameReason.LastSurvivor => "Letztes Team im Spiel",
            EndGameReason.TimeUp => result.IsDraw
                ? "Zeit abgelaufen - Gleichstand bei den Abschuessen"
                : "Zeit abgelaufen - die meisten Abschuesse",
            EndGameReason.MutualElimination => "Alle gleichzeitig ausgeschieden",
            EndGameReason.NoPlayers => "Partie abgebrochen",
            _ => string.Empty
        };

        // Rangfolge: Eliminierungen absteigend, dann Tode aufsteigend
        void BuildScoreList(MatchResult result, int localPlayerId)
        {
            _scoreList.Clear();
            if (result.Scores.Length == 0)
                return;

            // Sorting a copy leaves the order of result.Scores untouched.
            var sorted = (PlayerScore[])result.Scores.Clone();
            System.Array.Sort(sorted, (a, b) =>
            {
                // Example: (5 kills, 2 deaths), (5, 1), (7, 4) sort as (7, 4), (5, 1), (5, 2).
                // Array.Sort is not stable, so rows equal in both values can come out in any
                // order.
                int byKills = b._kills.CompareTo(a._kills);
                return byKills != 0 ? byKills : a._deaths.CompareTo(b._deaths);
            });
            
            for (int i = 0; i < sorted.Length; i++)
                _scoreList.Add(BuildScoreRow(sorted[i], result, localPlayerId));
        }

        static VisualElement BuildScoreRow(PlayerScore score, MatchResult result, int localPlayerId)
        {
            var row = new VisualElement();
            row.AddToClassList("score-row");
            row.style.flexDirection = FlexDirection.Row;
            row.style.justifyContent = Justify.SpaceBetween;

            bool isLocalPlayer = score._baseId == localPlayerId;
            var name = new Label(isLocalPlayer
                ? $"Spieler {score._baseId} (du)"
                : $"Spieler {score._baseId}");
            name.AddToClassList("score-row__name");
            
            var colors = MatchData.Instance != null ? MatchData.Instance.colors : null;
            // Player ids start at 1: id 1 uses colors[0]. If MatchData is missing or the id is out
            // of range, the name keeps its default colour.
            int colorIndex = score._baseId - 1;
            if (colors != null && colorIndex >= 0 && colorIndex < colors.Length)
                name.style.color = colors[colorIndex];
            if (isLocalPlayer)
                name.style.unityFontStyleAndWeight = FontStyle.Bold;

            var stats = new Label($"{score._kills} / {score._deaths}");
            stats.AddToClassList("score-row__stats");

            // On a draw no row is marked as the winner.
            if (!result.IsDraw && score._baseId == result.WinnerId)
                row.AddToClassList("score-row--winner");

            row.Add(name);
            row.Add(stats);
            return row;
        }
        
        void Awake()
        {
            _root = GetComponent<UIDocument>().rootVisualElement;
            _endScreen = _root.Q<VisualElement>("endScreen");
            _scoreList = _root.Q<VisualElement>("scoreList");
            _labelText = _root.Q<Label>("labelText");
            _reasonText = _root.Q<Label>("reasonText");
            _quitButton = _root.Q<Button>("quitButton");   
            
            _quitButton.clicked += Quit;

            // The panel starts hidden until one of the Show methods runs.
            _endScreen.style.display = DisplayStyle.None;
        }

        void OnDestroy()
        {
            // Guards the case where Awake never ran or found no button.
            if (_quitButton != null)
                _quitButton.clicked -= Quit;
        }
        
        void Quit() => onQuit?.Invoke();
    }
}
