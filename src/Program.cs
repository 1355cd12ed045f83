/*
 * Console entry point that wires the controller's connection, state and statistics events to
 * console output, starts the extension listener, waits for Enter, then stops listening and
 * disposes the file watchers. The handlers are attached before listening starts, so events from
 * the first connection are printed.
 */
using System;
using ApiSup.Models;

namespace Tracking
{
    internal static class Program
    {
        static void Main()
        {
            TrackingController.OnChromeConnectedEx += () => Console.WriteLine("Chrome extension connected");
            TrackingController.OnEdgeConnected += () => Console.WriteLine("Edge extension connected");
            // The handler gets both browsers' states on every change, so it prints both whichever
            // browser sent the change; a wizard request adds a note.
            TrackingController.OnAdBlockStateChanged += (browser, fromExtension, chromeActive, edgeActive, runWizard) =>
                Console.WriteLine($"Ad block state from {browser}: Chrome {(chromeActive ? "ON" : "OFF")}, Edge {(edgeActive ? "ON" : "OFF")}{(runWizard ? ", run wizard" : "")}");
            TrackingController.OnExtensionDataReceived += () =>
                Console.WriteLine($"Blocked: all time {StatDataEntity.AllTime}, year {StatDataEntity.Year}, month {StatDataEntity.Month}, week {StatDataEntity.Week}, day {StatDataEntity.Day}");

            TrackingController.StartListeningExtensions();
            Console.WriteLine($"Listening on {LabelSetup.ExtensionEndpoint}, press Enter to stop");
            Console.ReadLine();
            TrackingController.StopListeningExtensions();
            TrackingController.DisposeWatchers();
        }
    }
}
