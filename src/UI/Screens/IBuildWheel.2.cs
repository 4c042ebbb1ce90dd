using Elbevo.Core.ECS.Types;
using UnityEngine;

namespace Elbevo.UI.Screens
{
    /// <summary>
    /// Circular build-type picker: the player aims toward a slice, and closing
    /// reports the highlighted type. The anchor is an optional screen point;
    /// null uses the canvas centre.
    /// </summary>
    public interface IBuildWheel
    {
        /// <summary>
        /// Aim and Close only matter while the wheel is open.
        /// </summary>
        bool IsOpen { get; }

        void Open(Vector2? screenAnchor);

        /// <summary>Aims the wheel with a direction whose up is the screen's up.</summary>
        void Aim(Vector2 direction);

        /// <summary>Closes the wheel and reports the highlighted type.</summary>
        bool Close(out BoxBuildType selection);
    }
}
