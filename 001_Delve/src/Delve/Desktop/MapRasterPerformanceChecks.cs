/*
 * Times a MapControl holding one root with 12,000 tiles, comparing per-frame cost of DrawMap and
 * DrawCachedMap on an offscreen 1800x900 bitmap. The window is shown so layout runs, one cached
 * draw primes the cache, and untimed passes warm both paths. It throws if the scene version moves
 * or caching is not clearly faster, and, after closing, if pixels stay cached.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Delve.Core;
using System;
using System.Diagnostics;

namespace Delve.Desktop;

internal static class MapRasterPerformanceChecks
{
    internal static void Run(Window owner)
    {
        var root=new Entry("Raster stress","raster-stress",true){Bytes=1_200_000};
        for(var index=0;index<12_000;index++)root.Children.Add(new Entry($"Tile {index}",$"raster-stress/{index}",false,root){Bytes=100});
        var map=new MapControl{Root=root,Width=1800,Height=900};
        Window window=new Window{Width=map.Width,Height=map.Height,Content=map,SystemDecorations=SystemDecorations.None};
        window.Show(owner);
        try
        {
            window.UpdateLayout();
            using var frame=new RenderTargetBitmap(new PixelSize(1800,900));
            double Paint(bool cached)
            {
                var clock=Stopwatch.StartNew();
                for(var pass=0;pass<12;pass++)using(var context=frame.CreateDrawingContext())if(cached)map.DrawCachedMap(context);else map.DrawMap(context);
                // Returns the mean of 12 passes, e.g. 60 ms total gives 5 ms per frame.
                return clock.Elapsed.TotalMilliseconds/12;
            }
            using(var context=frame.CreateDrawingContext())map.DrawCachedMap(context);
            var cacheVersion=map.SceneRenderVersion;
            Paint(false);Paint(true);
            var vectorMs=Paint(false);
            var cachedMs=Paint(true);
            // Cached must stay under 75% of vector: 4 ms vector requires cached below 3 ms.
            if(map.SceneRenderVersion!=cacheVersion||cachedMs>=vectorMs*0.75)throw new InvalidOperationException($"Map pixel cache regression: vector {vectorMs:F2} ms/frame, cached {cachedMs:F2} ms/frame.");
            Console.WriteLine($"PASS: 12,000-tile raster benchmark: vector {vectorMs:F2} ms/frame, cached {cachedMs:F2} ms/frame ({vectorMs/cachedMs:F1}x faster).");
        }
        finally{window.Close();}
        // Checked after Close, once the map is detached from its window.
        if(map.CachedScenePixels!=null)throw new InvalidOperationException("Detached map retained its pixel buffer.");
    }
}
