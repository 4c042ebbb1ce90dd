using System;

namespace Elbevo.Services.Exceptions
{
    /// <summary>
    /// A Game API call the server refused or that did not reach it. The message is the server's
    /// own text when it sent one, so the menu can show it to the player.
    /// </summary>
    public class ApiException : Exception
    {
        public ApiException(string message) : base(message)
        {
        }
    }
}
