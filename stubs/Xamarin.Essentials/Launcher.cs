// Stands in for Xamarin.Essentials.Launcher: opening a URI prints it.
using System;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public static class Launcher
    {
        public static Task<bool> TryOpenAsync(Uri uri)
        {
            Console.WriteLine($"launch: {uri}");
            return Task.FromResult(true);
        }
    }
}
