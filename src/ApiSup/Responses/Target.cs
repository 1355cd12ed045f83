using System;
using System.IO;
using ApiSup.Models;
using Setup;
using Util;

namespace ApiSup.Responses
{
    public static class Target
    {
        /// <summary>
        /// Set by the product's server client, which is not part of this project: null unless a
        /// caller sets it.
        /// </summary>
        public static ReviverConfiguration ReviverConfiguration { get; set; }

        /// <summary>
        /// The configuration saved in the data folder, null when the file is missing or unreadable.
        /// </summary>
        public static ReviverConfiguration ReadReviverConfigFile()
        {
            try
            {
                return Serializer.DeserializeObject<ReviverConfiguration>(File.ReadAllText(Path.Combine(Helper.DocumentsFolder, "reviverConfig.json")));
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
