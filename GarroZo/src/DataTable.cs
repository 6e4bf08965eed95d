/*
 * Holds chart data: rows pairing an integer x with one double per category, the categories'
 * labels, links and colours, and an x and a y axis. The static factories scan the rows once
 * through AutoAxis to find their integer extremes, then build axes of the matching kind.
 * ResetAxisRanges reruns that scan onto the existing axes. Each axis maps values to positions with
 * LocateValue, formats tick labels and rounds tick steps in its own way. Date axes store times as
 * whole seconds from a fixed origin, converted by DateToInt and IntToDate.
 */
namespace GarroZo {
    using System; 
    using System.Collections;

    public class DataTable {

        /// <summary>
        /// Gives whole seconds since the start of 1980, truncated toward zero. An int covers
        /// roughly 68 years either side of that origin; beyond that the cast wraps.
        /// </summary>
        public static int DateToInt(System.DateTime date) { return (int) ((date.Ticks - TickOrigin) / TimeSpan.TicksPerSecond); }
        /// <summary>
        /// Inverse of DateToInt. A sub-second part dropped there is not restored, so a round trip
        /// lands on a whole second.
        /// </summary>
        public static DateTime IntToDate(int x) { return new System.DateTime(x * TimeSpan.TicksPerSecond + TickOrigin); }
        private static long TickOrigin = new DateTime(1980, 1, 1).Ticks;

        public Axis XAxis;
        public Axis YAxis;
        public string Title;
        public Category[] Categories;
        /// <summary>
        /// Each row's y array is indexed by column. The two column properties below take their
        /// width from the first row.
        /// </summary>
        public Row[] Rows;

        public double[] MaximumColumnValues {
          get {
              // Column count comes from Rows[0], so Rows must hold at least one row, and no row
              // may be shorter than the first.
              int columnCount = Rows[0].y.Length;
              double[] result = new double[columnCount];
              for (int columnIndex = 0; columnIndex < columnCount; columnIndex++) {
                  // Seeding with double.MinValue lets any real value replace it. A column whose
                  // every entry equals double.MinValue keeps that value.
                  result[columnIndex] = double.MinValue;
              }
              foreach (Row row in Rows) {
                  for (int columnIndex = 0; columnIndex < columnCount; columnIndex++) {
                      if (row.y[columnIndex] > result[columnIndex]) {
                          result[columnIndex] = row.y[columnIndex];
                      }
                  }
              }
              return result;
          }
        }
        
        public double[] MaximumColumnHeights {
          get {
              int columnCount = Rows[0].y.Length;
              double[] result = new double[columnCount];
              double previousValue;
              double height;
              foreach (Row row in Rows) {
                  // Each row's chain starts at the y-axis minimum, and each step measures a column
                  // against the one before it. With Min 0 and y = {5, 8, 12}, column 1 gives 8 and
                  // column 2 gives 12 - 8 = 4. Column 0 is never visited and stays 0, and since
                  // entries start at 0, negative heights never register.
                  previousValue = YAxis.Min;
                  for (int columnIndex = 1; columnIndex < columnCount; columnIndex++) {
                      height = row.y[columnIndex] - previousValue;
                      if (height > result[columnIndex]) {
                          result[columnIndex] = height;
                      }
                      previousValue = row.y[columnIndex];
                  }
              }

              return result;
          }
        }

        public void ResetAxisRanges() {
            int minX, maxX, minY, maxY;
            // Assigning through the Min and Max properties fires each axis's RangeChanged, so a
            // date axis re-picks its label granularity. Unlike the constructors, no minimum-range
            // widening happens here.
            AutoAxis(Rows, out minX, out maxX, out minY, out maxY);
            XAxis.Min = minX;
            XAxis.Max = maxX;
            YAxis.Min = minY;
            YAxis.Max = maxY;
        }

        /// <summary>
        /// Values equal to double.MinValue are skipped. Other y values are truncated to int before
        /// comparison, so 2.7 counts as 2 and -2.7 as -2. With no rows, or no usable y values, the
        /// minima stay at int.MaxValue and the maxima at int.MinValue.
        /// </summary>
        private static void AutoAxis(IList rows, out int minX, out int maxX, out int minY, out int maxY){
            minX = int.MaxValue;
            maxX = int.MinValue;
            minY = int.MaxValue;
            maxY = int.MinValue;
            foreach (Row row in rows){
                minX = Math.Min(minX, row.x);
                maxX = Math.Max(maxX, row.x);
                foreach (double aY in row.y){
                    if (aY != double.MinValue){
                        minY = Math.Min(minY, (int)aY);
                        maxY = Math.Max(maxY, (int)aY);
                    }
                }
            }
        }

        /// <summary>
        /// Categories and rows are rebuilt and each y array is cloned, so editing values in the
        /// copy leaves the original alone. The two axis objects are shared, so changing ranges on
        /// one table changes the other's too.
        /// </summary>
        public DataTable Duplicate()
        {
            Category[] newCategories = new Category[Categories.Length];
            for (int categoryIndex = 0; categoryIndex < this.Categories.Length; categoryIndex++){
                newCategories[categoryIndex] = new Category(Categories[categoryIndex].Label, Categories[categoryIndex].Link, Categories[categoryIndex].Color);
            }

            Row[] newRows = new Row[Rows.Length];
            for (int rowIndex = 0; rowIndex < newRows.Length; rowIndex++) {
                newRows[rowIndex] = new Row(Rows[rowIndex].x, (double[])Rows[rowIndex].y.Clone());
            }
            return new DataTable(XAxis, YAxis, newCategories, newRows) { Title = Title };
        }
        public DataTable(Axis xAxis, Axis yAxis, IList categories, IList rows) {
            XAxis = xAxis;
            YAxis = yAxis;
        
            // ArrayList.Adapter wraps any IList, and ToArray copies it into a typed array. An
            // element of another type makes ToArray throw InvalidCastException. The arrays are
            // new, but the Row objects in them are the caller's own.
            Categories = (Category[])ArrayList.Adapter(categories).ToArray(typeof(Category));
            Rows = (Row[])ArrayList.Adapter(rows).ToArray(typeof(Row));
        }

        /// <summary>
        /// The axis ranges come from the rows' own extremes, after which the IntegerAxis
        /// constructor widens each side by one.
        /// </summary>
        public static DataTable AutoAxisIntInt(string xCaption, string yCaption, IList categories, IList rows){
            int minX, maxX, minY, maxY;
            AutoAxis(rows, out minX, out maxX, out minY, out maxY);
            return new DataTable(new IntegerAxis(xCaption, minX, maxX), new IntegerAxis(yCaption, minY, maxY), categories, rows);
        }

        public static DataTable AutoAxisDateInt(string xCaption, string yCaption, IList categories, IList rows){
            int minX, maxX, minY, maxY;
            AutoAxis(rows, out minX, out maxX, out minY, out maxY);
            return new DataTable(new DateAxis(xCaption, minX, maxX), new IntegerAxis(yCaption, minY, maxY), categories, rows);
        }

        /// <summary>
        /// Only the x range is taken from the scan. The y axis is a fixed percentage scale, so minY
        /// and maxY go unused.
        /// </summary>
        public static DataTable AutoAxisDatePercent(string xCaption, string yCaption, IList categories, IList rows){
            int minX, maxX, minY, maxY;
            AutoAxis(rows, out minX, out maxX, out minY, out maxY);
            return new DataTable(new DateAxis(xCaption, minX, maxX), new PercentAxis(yCaption), categories, rows);
        }

        /// <summary>
        /// Base for axes holding an inclusive integer range. Subclasses supply labels, tick
        /// rounding and a minimum range, and may react to range changes through RangeChanged.
        /// </summary>
        public abstract class Axis
        {
            private string title;
            protected int min;
            protected int max;
      
            /// <summary>
            /// The constructor writes the fields directly, so RangeChanged does not fire here; only
            /// the Min and Max setters trigger it.
            /// </summary>
            public Axis (string caption, int minimum, int maximum) { 
                title = caption;
                min = minimum;
                max = maximum;
            }
      
            public string Title { 
                get { return title; } 
                set { title = value; } 
            }
      
            public virtual int Min { 
                get { return min; } 
                set {min = value; RangeChanged();} 
            }
            
            public virtual int Max { 
                get { return max; } 
                set { max = value; RangeChanged(); } 
            }
      
            public int LocateValue(double v, int first, int length) {
                // Maps v linearly into length units starting at first, treating the range as max -
                // min + 1 slots. With min 0, max 99, length 200 and first 10, v = 50 lands at 50 *
                // 200 / 100 + 10 = 110. The arithmetic is done in double and the cast truncates.
                return (int) (((v - min) * length) / (max - min + 1) + first);
            }

            public abstract string GetLabelForValue(int v);
            
            public abstract int GetGoodDelta(int delta);
            
            public int MaxTickChars { 
                // Width in characters of the label for the top of the range.
                get { return GetLabelForValue(max).Length; }
            }

            protected virtual void RangeChanged() { }
            public abstract int GetMinimumRange();
            /// <summary>
            /// Subtracts and adds half the minimum range through the property setters, so
            /// RangeChanged fires twice. It widens unconditionally: an IntegerAxis built for 0..10
            /// becomes -1..11.
            /// </summary>
            protected void ExpandToMinimumRange() { // does *not* change the axis.length
                int r = GetMinimumRange() / 2;
                Min -= r;
                Max += r;
            }
        }

        public struct Category {
            public string Label; 
            public string Link;
            public System.Drawing.Color Color;
      
            public Category (string title, string url, System.Drawing.Color c) {
                Label = title;
                Link = url;
                Color = c;
            }
        }

        /// <summary>
        /// CompareTo orders rows by x alone, so sorting a Row array puts rows in x order. The cast
        /// throws if given anything but a Row.
        /// </summary>
        public class Row : IComparable 
        {
            public int x;
            public double[] y;
            
            public Row (int a, double[] v) {
                x = a;
                y = v;
            }

            /// <summary>
            /// Copies r's values into a fresh array under a new x, so the two rows can be edited
            /// independently.
            /// </summary>
            public Row (Row r, int a)
            {
                y = (double[]) r.y.Clone ();
                x = a;
            }
            
            public int CompareTo(object obj){
                Row objRow = (Row)obj;
                return x.CompareTo(objRow.x);
            }
        }
  
        public class CategoryNameSorter : IComparer {
            public int Compare (object x, object y) {
                return ((Category) x).Label.CompareTo(((Category) y).Label);
            }
        }

        /// <summary>
        /// Orders categories by the value each label maps to in the table. Labels with no entry
        /// sort before all others, and mapped values must be comparable to each other.
        /// </summary>
        public class CategoryValueSorter : IComparer {
            private Hashtable map;
            public CategoryValueSorter (Hashtable mapping) { map = mapping; }
            public int Compare (object x, object y) {
                object vx = map[((Category)x).Label];
                object vy = map[((Category)y).Label];
                if (vx == null && vy == null) return 0;
                else if (vx == null)  return -1;
                else if (vy == null) return 1;
                else return ((IComparable)vx).CompareTo((IComparable)vy);
            }
        }
    }
    
    class IntegerAxis : DataTable.Axis
    {
      /// <summary>
      /// Candidate tick steps, scaled by a power of ten in GetGoodDelta.
      /// </summary>
      private int[] humanReadableBase = new int[] { 10, 20, 25, 50, 100 };
      public IntegerAxis (string caption, int minimum, int maximum) 
        :base(caption, minimum, maximum)
      {
        ExpandToMinimumRange();
      }
      public override string GetLabelForValue(int v){ return v.ToString ("N0");}
      public override int GetGoodDelta(int delta){
        // start with a delta of 0
        // take a delta
        // adjust it to be soemthing nice
        if (delta <= 5) return Math.Max(delta, 1);
        // Multiple grows by tens until delta is below 100 times it, so the scaled candidates
        // bracket delta.
        int multiple = 1;
        while (delta >= multiple * 100){
          multiple *= 10;
        }
        int m;
        // Picks the smallest candidate that is at least delta. The loop stops before the last
        // entry, so when none fit, 100 times multiple is returned. For delta 37, multiple stays 1
        // and 50 is chosen. For 430, multiple becomes 10 and 500 is chosen. For 99, the result is
        // 100.
        for (m = 0; m < (humanReadableBase.Length - 1); m++){
          if ((humanReadableBase[m] * multiple) >= delta){
            break;
          }
        }
        return (humanReadableBase[m] * multiple);
      }
      public override int GetMinimumRange(){return 2;}
    }

    class PercentAxis : IntegerAxis
    {
      public PercentAxis (string caption) : base (caption, 0, AxisMaximum){}
      /// <summary>
      /// Values are held in ten-thousandths of a percent, so the axis spans 0 to 100%. The
      /// IntegerAxis constructor then widens it to -1..1000001.
      /// </summary>
      public const int AxisMaximum = 1000000;
      /// <summary>
      /// Integer division drops the fraction: 1000000 shows as 100% and 5000 as 0%.
      /// </summary>
      public override string GetLabelForValue (int v) { return string.Format ("{0}%", v/10000);}
    }

    class DateAxis : DataTable.Axis
    {
        /// <summary>
        /// Label granularity, recomputed by RangeChanged from the span between min and max.
        /// </summary>
        private Range range = Range.Month;
        public DateAxis (string caption, int minimum, int maximum) : base(caption, minimum, maximum) {
            // Widens by 75 seconds on each side. The explicit RangeChanged then settles the
            // granularity for the final range.
            ExpandToMinimumRange();
            RangeChanged();
        }

        /// <summary>
        /// Declared from finest to coarsest. GetGoodDelta relies on this order in its &gt;
        /// comparisons.
        /// </summary>
        private enum Range { Minute, Hour, Day, Month }
         
        public override string GetLabelForValue(int v) {
            DateTime d = DataTable.IntToDate(v);
            switch (range) {
                case Range.Minute: 
                    return d.ToShortTimeString();
                case Range.Hour: 
                    return d.ToShortTimeString();
                case Range.Day: 
                    return d.ToString("dd.MMM");
                case Range.Month: 
                    return d.ToString("MMM.yy");
                default: 
                    return d.ToShortDateString();
            }
        }

        public override int GetGoodDelta(int delta) 
        {
            int stepSeconds = 60;
            if (range > Range.Minute) stepSeconds *= 60;
            if (range > Range.Hour) stepSeconds *= 24;
            if (range > Range.Day) stepSeconds *= 30;
            // Rounds delta up to a whole number of steps of one minute, hour, day or 30-day month,
            // by granularity. At Hour, delta 5000 becomes ((4999 / 3600) + 1) * 3600 = 7200. Delta
            // 0 still yields one full step, because integer division truncates toward zero.
            return ((delta - 1) / stepSeconds + 1) * stepSeconds;
        }

        protected override void RangeChanged() {
            TimeSpan span = DataTable.IntToDate(max).Subtract(DataTable.IntToDate(min));
            // Under two hours picks minutes, under one day hours, under 90 days days, and anything
            // longer months.
            if (span.TotalHours < 2) {
                range = Range.Minute;
            }
            else if (span.TotalDays < 1) 
            {
                range = Range.Hour;
            }
            else if (span.TotalDays < 90) {
                range = Range.Day;
            }
            else {
                range = Range.Month;
            }
        }
        
        public override int GetMinimumRange()
        {
          // Half of this, 75 seconds, is added to each end by ExpandToMinimumRange.
          return 150; // a known date range
        }
    }
}
