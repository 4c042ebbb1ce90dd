/*
 * A ScriptableObject asset that holds one map's look and sound: terrain material, splatmap and
 * scatter settings, ambient light, sky, fog, post-processing, edge-wall colour, music, and the
 * values for reacting to the music. Each override group pairs a flag with its values. Splatmap and
 * DetailLayers return null while their flag is off. The other groups expose the flag separately,
 * and their value getters ignore it. So a caller must check the flag first and keep the scene's
 * own setting when it is false. The music and mood values are passed through unchanged.
 */
using UnityEngine;

namespace Elbevo.Game
{
    /// <summary>
    /// Alles, was eine einzelne Karte optisch eigenstaendig macht: welches Terrain-Material, welches
    /// Splatmap-Layout, welche Streu-Layer (Gras, Geroell ...), Licht, Himmel, Nebel und Musik.
    ///
    /// Lebt als Asset, nicht als Szenenobjekt. Liefert ein Override-Getter null, bleibt es bei den
    /// Einstellungen der GameScene bzw. des MapRenderers.
    /// </summary>
    [CreateAssetMenu(menuName = "Elbevo/Map Theme", fileName = "MapTheme")]
    public class MapTheme : ScriptableObject
    {
        [Tooltip("Material fuer das Terrain-Mesh. Sollte Elbevo/TerrainSplat verwenden -- ein "
               + "Shader ohne _Control-Property ignoriert die Splatmap stillschweigend.")]
        [SerializeField] private Material terrainMaterial;

        [Tooltip("Musik dieser Karte. Leer -> es bleibt bei dem Stueck, das in der GameScene an "
               + "MapMusic haengt. Nur fuer die eine, nicht-positionale Partiemusik -- ortsgebundene "
               + "Kulissengeraeusche (Wasserfall, Generator) gehoeren als AudioSource in die "
               + "Kulissenszene, mit zugewiesener Mixer-Gruppe.")]
        [SerializeField] private AudioClip music;

        [Header("Splatmap")]
        [Tooltip("An: diese Karte nutzt die Regler hier statt der Standardwerte am MapRenderer in der GameScene.")]
        [SerializeField] private bool overrideSplatmap;

        /// <summary>
        /// The field starts with an instance, so switching the override on gives editable sliders
        /// at once. It does not start as null.
        /// </summary>
        [SerializeField] private SplatmapSettings splatmap = new SplatmapSettings();

        [Header("Streuung")]
        [Tooltip("An: ersetzt die Streu-Layer am MapRenderer (Gras, Geroell ...) fuer diese Karte. "
               + "Eine leere Liste streut gar nichts.")]
        [SerializeField] private bool overrideDetailLayers;

        /// <summary>
        /// The field defaults to an empty array rather than null. With the override on, the getter
        /// returns this empty array, meaning "scatter nothing". With the override off, it returns
        /// null, meaning "use the renderer's list".
        /// </summary>
        [SerializeField] private TerrainDetailScatter.DetailLayer[] detailLayers
            = new TerrainDetailScatter.DetailLayer[0];

        [Header("Umgebungslicht")]
        [Tooltip("An: ersetzt das Umgebungslicht der GameScene fuer diese Karte (Trilight). Das ist "
               + "die Grundhelligkeit, die bleibt, wenn Sonne und Spots gerade wegdrehen -- ohne sie "
               + "saufen dunkle Boeden dann komplett ab.")]
        [SerializeField] private bool overrideAmbient;

        /// <summary>
        /// ColorUsage(false, true) hides alpha and allows HDR values above 1. These three colours
        /// are meant as the sky, equator and ground terms of a trilight ambient gradient.
        /// </summary>
        [Tooltip("Licht von oben -- trifft vor allem den Boden.")]
        [SerializeField, ColorUsage(false, true)] private Color ambientSky   = new Color(0.90f, 0.60f, 0.48f);

        [Tooltip("Licht von der Seite -- trifft Waende und Figuren.")]
        [SerializeField, ColorUsage(false, true)] private Color ambientEquator = new Color(0.68f, 0.42f, 0.32f);

        [Tooltip("Licht von unten -- der Widerschein der Lava.")]
        [SerializeField, ColorUsage(false, true)] private Color ambientGround  = new Color(0.95f, 0.42f, 0.16f);

        [Header("Himmel und Nebel")]
        [Tooltip("An: ersetzt die Skybox der GameScene fuer diese Karte. Ohne das erbt jede Karte den "
               + "Himmel der GameScene -- der passt nicht zu einer Geisterwelt, wenn er glutrot ist.")]
        [SerializeField] private bool overrideSky;
        /// <summary>
        /// This material counts only when overrideSky is on and it is assigned. See OverrideSky.
        /// </summary>
        [SerializeField] private Material skybox;

        [Tooltip("An: ersetzt den Nebel der GameScene fuer diese Karte (Exp2). Der Nebel blendet die "
               + "Karte zu den Raendern hin in die Himmelsfarbe aus -- das nimmt ihr die harte Kante "
               + "und macht aus dem Rand einen Dunstschleier.")]
        [SerializeField] private bool overrideFog;

        [Tooltip("Meist knapp unter der Horizontfarbe der Skybox, damit der Nebel nahtlos in den "
               + "Himmel uebergeht.")]
        [SerializeField] private Color fogColor = new Color(0.16f, 0.20f, 0.30f);

        /// <summary>
        /// In exponential-squared fog the visible share of a point is exp(-(density * distance)^2).
        /// At 0.015 and 100 units that is exp(-2.25), about 0.105, so roughly 89% of the colour
        /// there is fog.
        /// </summary>
        [Tooltip("Dichte des exponentiellen Nebels. Um 0.01 kaum zu sehen, ab 0.03 dicke Suppe.")]
        [SerializeField, Range(0f, 0.08f)] private float fogDensity = 0.015f;

        [Header("Post-Processing")]
        [Tooltip("An: schaltet fuer diese Karte Post-Processing an der Spielkamera ein. Das Grading "
               + "selbst kommt aus einem globalen Volume in der Kulissenszene. Aus: die Kamera bleibt "
               + "so, wie sie in der GameScene eingestellt ist.")]
        [SerializeField] private bool enablePostProcessing;

        // ---- Kartenrand ------------------------------------------------------
        [Header("Kartenrand")]
        [Tooltip("An: die Randwand (MapEdgeWall), die beim Herantreten an die Kartenkante "
               + "aufleuchtet, nimmt die Farbe hier an statt der Standardfarbe an der Komponente. "
               + "Sie soll zur Karte passen -- kaltes Cyan zu einer Geisterwelt, Glutorange zur Lava.")]
        [SerializeField] private bool overrideEdgeWallColor;

        /// <summary>
        /// Alpha is shown and HDR is allowed. The blue channel of 1.8 lies above 1, which a non-HDR
        /// colour field could not hold.
        /// </summary>
        [SerializeField, ColorUsage(true, true)] private Color edgeWallColor
            = new Color(0.25f, 0.85f, 1.8f, 1f);

        // ---- Musik-Reaktion -------------------------------------------------
        [Header("Musik-Reaktion")]
        [Tooltip("Schlaege pro Minute des Kartenstuecks. Treibt den kartenweiten Puls fuer Shader "
               + "(Material-Eigenschaft 'Aufleuchten im Takt') und Post-Processing, siehe "
               + "MusicReactiveVisuals. 0 = kein kartenweiter Puls -- die MusicPulse-Objekte der "
               + "Kulisse haben ihren eigenen Takt und laufen davon unabhaengig.")]
        [SerializeField] private float musicBpm;

        [Tooltip("Versatz des ersten Schlags in Sekunden (wie beatOffset an MusicPulse).")]
        [SerializeField] private float musicBeatOffset;

        /// <summary>
        /// In MusicPulse the pulse is exp(-t * decay), with t being the seconds since the beat. At
        /// 6 and 0.25 s this gives exp(-1.5), about 0.22.
        /// </summary>
        [Tooltip("Wie schnell der Puls nach dem Schlag abklingt (wie decaySharpness an MusicPulse).")]
        [SerializeField] private float musicPulseDecay = 6f;

        /// <summary>
        /// In MusicPulse the pulse is scaled by Lerp(1 - influence, 1, energy). At 0.6, silence
        /// (energy 0) leaves 40% of the pulse and full energy leaves 100%.
        /// </summary>
        [Tooltip("Wie stark die Bass-Energie der Musik den Puls mitbestimmt (wie energyInfluence an "
               + "MusicPulse). 0 = jeder Schlag gleich stark.")]
        [SerializeField, Range(0f, 1f)] private float musicEnergyInfluence = 0.6f;

        [Tooltip("Um wie viel der Bloom auf dem Schlag heller wird, als Anteil seiner Grundstaerke. "
               + "Bewusst klein: Post-Processing liegt ueber dem ganzen Bild, auch ueber den "
               + "Teamfarben, an denen sich die Spieler im Gefecht orientieren.")]
        [SerializeField, Range(0f, 1f)] private float musicBloomBoost = 0.30f;

        [Tooltip("Um wie viel die Vignette auf dem Schlag zuzieht (absolut, 0..1). Aus demselben "
               + "Grund wie beim Bloom zurueckhaltend.")]
        [SerializeField, Range(0f, 0.2f)] private float musicVignetteBoost = 0.03f;

        // ---- Musik-Stimmung -------------------------------------------------
        [Header("Musik-Stimmung")]
        [Tooltip("Helligkeit der Sonne (Directional Light) in ruhigen Passagen, als Anteil ihres "
               + "normalen Werts. In fetzigen Passagen gilt der normale Wert. 1 = aus.")]
        [SerializeField, Range(0.2f, 1f)] private float moodCalmSunFactor = 0.65f;

        /// <summary>
        /// Both calm factors are limited to 0.2 by their Range, so the inspector cannot dim these
        /// lights by more than 80%.
        /// </summary>
        [Tooltip("Dasselbe fuer das Umgebungslicht. Milder als die Sonne: es ist die Grundhelligkeit, "
               + "ohne die dunkle Boeden im Toon-Shading ganz absaufen.")]
        [SerializeField, Range(0.2f, 1f)] private float moodCalmAmbientFactor = 0.8f;

        [Tooltip("Um wie viel Lampen (Point/Spot) und die Glut der Risse in fetzigen Passagen heller "
               + "werden, als Anteil ihres normalen Werts. 0 = aus. Bei der Glut nur auf Materialien, "
               + "deren 'Aufleuchten im Takt' groesser als 0 ist.")]
        [SerializeField, Range(0f, 2f)] private float moodLoudLightBoost = 0.4f;

        /// <summary>Material fuer das Terrain-Mesh dieser Karte.</summary>
        public Material TerrainMaterial => terrainMaterial;

        /// <summary>Null = keine Musik der Karte; es spielt weiter, was ohnehin gerade laeuft.</summary>
        public AudioClip Music => music;

        /// <summary>
        /// null = MapRenderer nimmt seine eigenen Splatmap-Einstellungen. Liefert sonst die
        /// Einstellungen DIESER Karte.
        /// </summary>
        public SplatmapSettings Splatmap => overrideSplatmap ? splatmap : null;

        /// <summary>
        /// null = MapRenderer nimmt seine eigene Streu-Liste im Inspector. Liefert sonst DIE
        /// Streu-Layer dieser Karte. Eine leere Liste streut gar nichts.
        /// </summary>
        public TerrainDetailScatter.DetailLayer[] DetailLayers => overrideDetailLayers ? detailLayers : null;

        // false = GameScene-Licht unangetastet.
        public bool OverrideAmbient => overrideAmbient;
        /// <summary>
        /// These three colours are returned whatever the flag says. They only mean something while
        /// OverrideAmbient is true.
        /// </summary>
        public Color AmbientSky => ambientSky;
        public Color AmbientEquator => ambientEquator;
        public Color AmbientGround => ambientGround;

        /// <summary>
        /// This is false when the flag is on but no skybox is assigned. The scene's sky then stays
        /// in place, and no null material gets set.
        /// </summary>
        public bool OverrideSky => overrideSky && skybox != null;
        /// <summary>
        /// This returns the raw field, even while the override is off.
        /// </summary>
        public Material Skybox => skybox;
        public bool OverrideFog => overrideFog;
        /// <summary>
        /// Colour and density are returned whatever OverrideFog says. Callers apply them only when
        /// that flag is true.
        /// </summary>
        public Color FogColor => fogColor;
        public float FogDensity => fogDensity;
        public bool EnablePostProcessing => enablePostProcessing;

        public bool OverrideEdgeWallColor => overrideEdgeWallColor;
        /// <summary>
        /// This is returned whatever the flag says. Check OverrideEdgeWallColor first.
        /// </summary>
        public Color EdgeWallColor => edgeWallColor;

        /// <summary>
        /// The neutral values are 1, 1 and 0. With the defaults 0.65, 0.8 and 0.4, all three are
        /// active and HasMusicMood is true.
        /// </summary>
        public float MoodCalmSunFactor => moodCalmSunFactor;
        public float MoodCalmAmbientFactor => moodCalmAmbientFactor;
        public float MoodLoudLightBoost => moodLoudLightBoost;

        /// <summary>
        /// Ergibt die drei Stimmungs-Regler ueberhaupt etwas? Steht jeder Regler auf seinem Wert
        /// fuer "keine Wirkung", ist das false.
        /// </summary>
        public bool HasMusicMood =>
            moodCalmSunFactor < 1f || moodCalmAmbientFactor < 1f || moodLoudLightBoost > 0f;

        /// <summary>
        /// In MusicPulse the beat length is 60 / bpm seconds. At 120 that is 0.5 s. MusicPulse
        /// clamps bpm to at least 1, so it never divides by zero there.
        /// </summary>
        public float MusicBpm => musicBpm;
        public float MusicBeatOffset => musicBeatOffset;
        public float MusicPulseDecay => musicPulseDecay;
        public float MusicEnergyInfluence => musicEnergyInfluence;
        /// <summary>
        /// This boost is relative to the base bloom. Taking 0.30 as an example, a base strength of
        /// 1.0 would peak at 1.3 on the beat.
        /// </summary>
        public float MusicBloomBoost => musicBloomBoost;
        /// <summary>
        /// This boost is absolute. Taking 0.03 as an example, a vignette of 0.30 would close to
        /// 0.33 on the beat. The Range caps it at 0.2.
        /// </summary>
        public float MusicVignetteBoost => musicVignetteBoost;
    }
}
