/*
 * Cycles once through a fixed list of method names, starting just after the chosen start entry and
 * returning null when the cycle comes back to it.
 */
using System;
using System.Collections.Generic;

namespace RPCServer.Library
{
    public class MethodRotation
    {
        private List<string> methods;
        private int length;
        private int startingIndex;
        private int currentIndex;

        public MethodRotation(string[] methods, string start = "")
        {
            this.methods = new List<String>(methods);
            this.length = methods.Length;

            if (string.IsNullOrEmpty(start))
            {
                this.startingIndex = 0;
            }
            else
            {
                // Matching is exact and case-sensitive, and the first match wins; an unknown start
                // name falls back to index 0.
                this.startingIndex = this.methods.FindIndex(str => str.Equals(start));
                if (this.startingIndex == -1)
                {
                    this.startingIndex = 0;
                }
            }

            this.currentIndex = this.startingIndex;
        }

        public String Next()
        {
            // Example: with methods a, b, c and start b, Next returns c, then a, then null. The
            // start entry itself is never returned.
            this.currentIndex = (this.currentIndex + 1) % this.length;

            if (currentIndex == this.startingIndex)
            {
                return null;
            }

            return this.methods[this.currentIndex];
        }
    }
}
