/*
 * Data types read and written with JavaScriptSerializer. Package describes a work package with its
 * attribution and an embedded Scene; Work is the per-work record whose Key and Mime
 * DesktopSurface.Select reads.
 */
using System;
using System.Web.Script.Serialization;

namespace IxleVel
{
    sealed class Scene
    {
        public string mime { get; set; }
        public string encoding { get; set; }
        public int bytes { get; set; }
        public string sha256 { get; set; }
        public string data { get; set; }
    }
    sealed class Attribution
    {
        public string url { get; set; }
        public string commit { get; set; }
        public string notices { get; set; }
    }
    sealed class Package
    {
        public Attribution source { get; set; }
        public string format { get; set; }
        public int version { get; set; }
        public string id { get; set; }
        public string edition { get; set; }
        public string revision { get; set; }
        public string title { get; set; }
        public string creator { get; set; }
        public string rights { get; set; }
        public Scene scene { get; set; }
    }
    sealed class Work
    {
        public string Key { get; set; }
        public string PackageId { get; set; }
        public string Title { get; set; }
        public string Creator { get; set; }
        public Attribution Source { get; set; }
        public string Rights { get; set; }
        public string Mime { get; set; }
        public string Hash { get; set; }
        public string Revision { get; set; }
        /// <summary>
        /// ScriptIgnore keeps this out of serialized output and input, so it exists only at run
        /// time.
        /// </summary>
        [ScriptIgnore]
        public string AccountSlug { get; set; }
        /// <summary>
        /// Also excluded from serialization and set only at run time.
        /// </summary>
        [ScriptIgnore]
        public Uri RuntimeUrl { get; set; }
    }
}
