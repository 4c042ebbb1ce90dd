/*
 * Holds subject, email with its verification flag and role names; Roles stays null unless set.
 */
using System.Collections.Generic;

namespace Elbevo.Services.Models.Platform
{
    /// <summary>
    /// Angaben zum gerade angemeldeten Spieler.
    /// </summary>
    public class PlayerDto
    {
        public string Subject { get; set; }
        public string EmailAddress { get; set; }
        public bool EmailVerified { get; set; }
        public List<string> Roles { get; set; }
    }
}
