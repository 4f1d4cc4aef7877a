/*
 * Carries one request for a floating number: its text, colors, size share, crit and kill flags,
 * world point and optional target character.
 */
using UnityEngine;

namespace TelneVia
{
    // What the view is asked to draw.
    internal sealed class NumberSpec
    {
        public NumberRole Role;
        public string Text;
        public string Sub;
        public Color Top;
        public Color Bottom;
        public float SizeShare = 1.0f;
        public int Kind = -1;
        public bool Crit;
        public bool Heavy;
        public bool Kill;
        public Vector3 World;
        public Character Target;
        /// <summary>
        /// Raw amount; when a kill is detected later, Text is rebuilt from it through
        /// Numbers.Label.
        /// </summary>
        public float Value;
    }
}
