/*
 * Declares small data types: serializable first-run and whitelist holders, a model pairing a date
 * string with a data string, and enums for extension install outcomes and browser choice.
 */
using System;
using ApiSup.Models;
using Util;
using Setup;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Tracking
{
    [Serializable]
    public class FirstRunInfo
    {
        public string Regged;
        public string Expire;
    }

    [Serializable]
    public class WhitelistObject
    {
        /// <summary>
        /// Starts as an empty list, so a newly constructed instance never has a null Whitelist.
        /// </summary>
        public List<Util.Browser.UrlExt> Whitelist = new List<Util.Browser.UrlExt>();
    }

    public class ListDataSourceModel
    {
        public string Date { get; set; }
        public string Data { get; set; }
    }

    public enum ExtensionInstallStateReturnValue
    {
        Installed = 0,
        FailedToInstall = 1,
        BrowserNotInstalled = 2,
        Skip = 3,
    };


    public enum Browser
    {
        NotSpecified = 0,
        Chrome = 1,
        Edge = 2,
    };
}
