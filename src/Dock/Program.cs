/*
 * Runs the dock through AppHost, passing a factory that builds BackEnd and the static
 * BackEnd.PutWindowsBack.
 */
using System;
using Bridge.Kit;

namespace Bridge.Dock;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args) =>
        AppHost.Run(args, static () => new BackEnd(), null, BackEnd.PutWindowsBack);
}
