using Elbevo.Core.ECS.Types;
using UnityEngine;
using UnityEngine.UIElements;

namespace Elbevo.UI.Screens
{
    // Radiales Baumenue: sechs Rewards kreisfoermig um einen Bildschirmpunkt angeordnet;
    // beim Schliessen waehlt die aktuelle Richtung, die Mitte bricht ab
    /// <summary>
    /// Circular build-type picker: the player aims toward a slice, and closing
    /// reports the highlighted type. The anchor is an optional screen point;
    /// null uses the canvas centre.
    /// </summary>
    public interface IBuildWheel
    {
        // Liest aus dem Waffensatz die Rewards der sechs Segmente aus
        void SetWeaponSet(WeaponSet weaponSet);
        // Merkt sich den laufenden Auftrag (bestimmt den Hinweistext in der Mitte)
        void SetCurrentOrder(BoxBuildType current);
        // Zeigt das Rad am Bildschirmpunkt screenAnchor; null = Bildschirmmitte
        void Open(Vector2? screenAnchor);
        // Zielrichtung vom Mittelpunkt aus; Nullvektor = Mitte
        /// <summary>Aims the wheel with a direction whose up is the screen's up.</summary>
        void Aim(Vector2 direction);
        // true bei gewaehltem Segment oder abgebrochenem laufenden Auftrag; false bei Mitte ohne Auftrag
        /// <summary>Closes the wheel and reports the highlighted type.</summary>
        bool Close(out BoxBuildType selection);
        /// <summary>
        /// Aim does nothing while this is false.
        /// Aim and Close only matter while the wheel is open.
        /// </summary>
        bool IsOpen { get; }
    }
}
