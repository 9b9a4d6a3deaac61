/*
 * One sampled state of a player: peer id, known, alive, in-bed and busy flags, position, heading,
 * health, names, emote and equipment text.
 */
namespace HeimKit.Core.Players.Models
{
    public sealed class PlayerActivityObservation
    {
        public long Peer { get; set; }
        public bool Known { get; set; }
        public bool Alive { get; set; }
        public bool InBed { get; set; }
        public bool Busy { get; set; }
        public float X { get; set; }
        public float Y { get; set; }
        public float Z { get; set; }
        public float Heading { get; set; }
        public float Health { get; set; }
        public string Name { get; set; } = "";
        public string Character { get; set; } = "";
        public int Emote { get; set; }
        public string Equipment { get; set; } = "";
        /// <summary>
        /// This field is internal, so only code in this assembly can read or set the character's
        /// ZDOID.
        /// </summary>
        internal ZDOID NativeCharacter;
    }
}
