// Stand-in for the NinjaTrader 8 host platform, which loads the indicator and cannot be had here.
// It holds only the types and members that the indicator calls, with plain behaviour, and the
// few host-side members (SetState, AddBar, Render) that let a program play the platform's part.
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using NinjaTrader.Gui.Chart;
using NinjaTrader.NinjaScript.DrawingTools;

namespace NinjaTrader.Cbi
{
    public class Instrument
    {
    }
}

namespace NinjaTrader.Core
{
    public class GeneralOptions
    {
        public TimeZoneInfo TimeZoneInfo { get; set; } = TimeZoneInfo.Local;
    }

    public static class Globals
    {
        private static SharpDX.DirectWrite.Factory directWriteFactory;
        public static GeneralOptions GeneralOptions { get; } = new GeneralOptions();
        // Created on first use, so a host that never draws text needs no DirectWrite.
        public static SharpDX.DirectWrite.Factory DirectWriteFactory
        {
            get { return directWriteFactory ?? (directWriteFactory = new SharpDX.DirectWrite.Factory()); }
        }
    }
}

namespace NinjaTrader.Gui
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class CategoryOrderAttribute : Attribute
    {
        public CategoryOrderAttribute(string category, int order)
        {
            Category = category;
            Order = order;
        }
        public string Category { get; }
        public int Order { get; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class PropertyEditorAttribute : Attribute
    {
        public PropertyEditorAttribute(string editorKey)
        {
            EditorKey = editorKey;
        }
        public string EditorKey { get; }
    }

    public class Stroke
    {
        public Stroke(Brush brush, float width)
        {
            Brush = brush;
            Width = width;
        }
        public Brush Brush { get; set; }
        public float Width { get; set; }
    }

    public static class Serialize
    {
        public static string BrushToString(Brush brush)
        {
            return brush == null ? null : new BrushConverter().ConvertToInvariantString(brush);
        }

        public static Brush StringToBrush(string value)
        {
            return string.IsNullOrEmpty(value) ? null : (Brush)new BrushConverter().ConvertFromInvariantString(value);
        }
    }

    public static class DxExtensions
    {
        // Solid colours only, which is all the indicator passes.
        public static SharpDX.Direct2D1.Brush ToDxBrush(this Brush brush, SharpDX.Direct2D1.RenderTarget renderTarget)
        {
            Color c = ((SolidColorBrush)brush).Color;
            return new SharpDX.Direct2D1.SolidColorBrush(renderTarget,
                new SharpDX.Mathematics.Interop.RawColor4(c.R / 255f, c.G / 255f, c.B / 255f, c.A / 255f * (float)brush.Opacity));
        }
    }
}

namespace NinjaTrader.Gui.Chart
{
    public enum ScaleJustification
    {
        Right
    }

    public class ChartControl : UIElement
    {
    }

    public class ChartPanel
    {
        public int X { get; set; }
        public int Y { get; set; }
        public int W { get; set; }
        public int H { get; set; }
    }

    public class ChartScale
    {
    }
}

namespace NinjaTrader.NinjaScript
{
    /// <summary>
    /// Only three of the platform's states exist in this stub, and SetState lets a caller enter
    /// them in any order; NinjaTrader 8 also steps through others, such as Configure, Historical
    /// and Realtime, in a fixed sequence.
    /// </summary>
    public enum State
    {
        SetDefaults,
        DataLoaded,
        Terminated
    }

    public enum Calculate
    {
        OnBarClose
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class NinjaScriptPropertyAttribute : Attribute
    {
    }

    /// <summary>
    /// Bar values, newest last; index 0 is the current bar, 1 the one before.
    /// </summary>
    public sealed class Series<T>
    {
        private readonly List<T> values = new List<T>();
        public T this[int barsAgo] { get { return values[values.Count - 1 - barsAgo]; } }
        internal void Add(T value) { values.Add(value); }
    }
}

namespace NinjaTrader.NinjaScript.DrawingTools
{
    public class Rectangle
    {
        public string Tag { get; set; }
        public DateTime StartTime { get; set; }
        public double StartY { get; set; }
        public DateTime EndTime { get; set; }
        public double EndY { get; set; }
        public Brush Brush { get; set; }
        public Brush AreaBrush { get; set; }
        public int AreaOpacity { get; set; }
        public NinjaTrader.Gui.Stroke OutlineStroke { get; set; }
    }

    public static class Draw
    {
        /// <summary>
        /// One rectangle per tag and owner: drawing again with the same tag updates it.
        /// </summary>
        public static Rectangle Rectangle(NinjaTrader.NinjaScript.Indicators.Indicator owner, string tag, bool isAutoScale,
            DateTime startTime, double startY, DateTime endTime, double endY, Brush brush, Brush areaBrush, int areaOpacity)
        {
            // The isAutoScale argument is ignored in this stub; in NinjaTrader it decides whether
            // the rectangle counts toward the chart's automatic price scaling.
            Rectangle rectangle;
            if (!owner.DrawObjects.TryGetValue(tag, out rectangle))
            {
                rectangle = new Rectangle { Tag = tag };
                owner.DrawObjects[tag] = rectangle;
            }
            rectangle.StartTime = startTime;
            rectangle.StartY = startY;
            rectangle.EndTime = endTime;
            rectangle.EndY = endY;
            rectangle.Brush = brush;
            rectangle.AreaBrush = areaBrush;
            rectangle.AreaOpacity = areaOpacity;
            return rectangle;
        }
    }
}

namespace NinjaTrader.NinjaScript.Indicators
{
    public class Indicator
    {
        public string Description { get; set; }
        public string Name { get; set; }
        public Calculate Calculate { get; set; }
        public bool IsOverlay { get; set; }
        public bool DisplayInDataBox { get; set; }
        public bool DrawOnPricePanel { get; set; }
        public bool DrawHorizontalGridLines { get; set; }
        public bool DrawVerticalGridLines { get; set; }
        public bool PaintPriceMarkers { get; set; }
        public ScaleJustification ScaleJustification { get; set; }
        public bool IsSuspendedWhileInactive { get; set; }
        public State State { get; private set; }
        public Brush BackBrush { get; set; }
        public Brush BackBrushAll { get; set; }
        public int BarsInProgress { get; set; }
        public Series<DateTime> Time { get; } = new Series<DateTime>();
        public Series<double> High { get; } = new Series<double>();
        public Series<double> Low { get; } = new Series<double>();
        public ChartControl ChartControl { get; set; }
        public ChartPanel ChartPanel { get; set; }
        public SharpDX.Direct2D1.RenderTarget RenderTarget { get; set; }
        public Dictionary<string, Rectangle> DrawObjects { get; } = new Dictionary<string, Rectangle>();

        protected virtual void OnStateChange()
        {
        }

        protected virtual void OnBarUpdate()
        {
        }

        protected virtual void OnRender(ChartControl chartControl, ChartScale chartScale)
        {
        }

        public void Print(object value)
        {
            // This stub writes to the console, whereas NinjaTrader sends Print output to its
            // NinjaScript Output window.
            Console.WriteLine(value);
        }

        public void RemoveDrawObjects()
        {
            DrawObjects.Clear();
        }

        // Host side: what the platform does around the indicator.
        public void SetState(State state)
        {
            State = state;
            OnStateChange();
        }

        public void AddBar(DateTime time, double high, double low)
        {
            Time.Add(time);
            High.Add(high);
            Low.Add(low);
            OnBarUpdate();
        }

        public void Render(ChartControl chartControl, ChartScale chartScale)
        {
            OnRender(chartControl, chartScale);
        }
    }
}
