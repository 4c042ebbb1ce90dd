/*
 * Groups the inspector-tuned parameters for splatmap painting into one serializable block. Channel
 * G controls debris at height edges, channel B the paved ground around the bases, channel A a zone
 * around the map centre, and the noise fields break up the bands. The block defines only the
 * fields, their defaults and their editor ranges.
 */
using System;
using UnityEngine;

namespace Elbevo.Game
{
    /// <summary>
    /// Where the splatmap paints Mountains Of Elbevo ground, and how far it breaks up the clean
    /// bands the height curve produces.
    /// </summary>
    [Serializable]
    public class SplatmapSettings
    {
        // ----- Kanal G: debris --------------------------------------------------------------

        [Header("Kanal G -- Geroell an Hoehenkanten")]
        [Tooltip("Wie stark Kanten und Klippenfuesse aufgeraut werden.")]
        [Range(0f, 2f)]
        public float debrisAtEdges = 1.2f;

        /// <summary>
        /// Range only limits the inspector slider; values assigned from code are not clamped.
        /// </summary>
        [Tooltip("Reichweite des Geroells um eine Kante herum, in Zellen.")]
        [Range(0f, 6f)]
        public float debrisSpread = 2f;

        [Tooltip("Geroell-Sprenkel auf freier Flaeche, fern jeder Kante. 1 = volles Rauschen " +
                 "ueberall, 0 = Geroell nur an Kanten. Auf Karten mit vielen Stufen wirkt der " +
                 "Boden sonst schnell unruhig.")]
        [Range(0f, 1f)]
        public float debrisSprinkle = 1f;

        // ----- Kanal B: the build site ------------------------------------------------------

        [Header("Kanal B -- Pflaster um die Basen")]
        [Tooltip("Radius in Zellen, in dem die Basen als gebauter Boden erscheinen.")]
        [Range(0f, 20f)]
        public float baseRadius = 5f;

        /// <summary>
        /// The 0.1 lower bound keeps the fade width above zero in the inspector.
        /// </summary>
        [Tooltip("Breite des Ausblendens am Rand des Basis-Bereichs, in Zellen.")]
        [Range(0.1f, 10f)]
        public float baseFalloff = 3f;

        // ----- Kanal A: the contested middle ------------------------------------------------

        [Header("Kanal A -- umkaempfte Mitte")]
        [Tooltip("Radius der Zone um die Kartenmitte, in Zellen. 0 schaltet sie ab.")]
        [Range(0f, 40f)]
        public float centerRadius = 8f;

        /// <summary>
        /// Has no tooltip; the inspector allows 0.1 to 20, so it cannot be set to zero there.
        /// </summary>
        [Range(0.1f, 20f)]
        public float centerFalloff = 6f;

        // ----- Breaking it up ---------------------------------------------------------------

        [Header("Aufbrechen")]
        [Tooltip("Groesse der Rauschflecken in Zellen -- kleine Werte geben feine Sprenkel, " +
                 "grosse weiche Zonen.")]
        [Range(1f, 40f)]
        public float noiseScale = 9f;

        [Tooltip("Wie stark das Rauschen die Kanaele verschiebt. 0 gibt klinisch saubere " +
                 "Zonen, hohe Werte matschen sie ineinander.")]
        [Range(0f, 1.5f)]
        public float noiseStrength = 0.55f;
    }
}
