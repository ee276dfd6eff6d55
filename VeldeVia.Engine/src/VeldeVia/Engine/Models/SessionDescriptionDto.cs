/*
 * Holds a session description's type and SDP text as mutable strings that start empty, never null.
 */
using System.Net.WebSockets;



using VeldeVia.Shared;




namespace VeldeVia.Engine.Models
{
    public class SessionDescriptionDto
    {
        public string Type { get; set; } = string.Empty;
        public string Sdp { get; set; } = string.Empty;
    }
}
