/*
 * Snapshot of a node's identifier and absolute path, with a cloud flag and a size, built by
 * FuseNode.LogicalFile. The two strings are fixed at construction, while Cloud and Filesize can
 * still be set.
 */
using Newtonsoft.Json;
using System;

namespace Elbenix.AirMount
{
    public class FuseLogicalFile
    {
        public string Identifier { get; }
        public string ResourcePath { get; }

        public Boolean Cloud { get; set; }

        public Int64 Filesize { get; set; }

        public FuseLogicalFile(string identifier, string resourcePath)
        {
            Identifier = identifier;
            ResourcePath = resourcePath;
        }

        public override string ToString()
        {
            // A null value prints as the word null.
            return string.Format("identifier: {0}, resourcePath: {1}", Identifier ?? "null", ResourcePath ?? "null");
        }
    }
}
