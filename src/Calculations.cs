/*
 * Turns plate readings into derived per-well or per-group numbers. Each module owns an Item
 * dictionary keyed by well, by group name or by "EC50", and fills it in Calculate. It reads its
 * parent's Item through ParentItem and, for steps with Inputs, other modules' Items through
 * InputItems. Both refer to other modules' live dictionaries, so those modules must have
 * calculated first. Initialize empties Item, RetrieveStepParameters resolves Inputs against a
 * ResultTree, and LogResult writes each entry to Trace. Many subclasses end with a Map or Reduce
 * over the parent's series.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Reader.Domain;
using Brimerel.MIP.Reader.ResultDataStructures;

namespace Brimerel.MIP.Reader.Calculations
{
    public abstract class CalculationModule
    {
        // Refilled in place, never replaced: children hold it as their ParentItem.
        public Dictionary<string, double[]> Item { get; } = new Dictionary<string, double[]>();

        /// <summary>
        /// Set from outside; Map, Reduce, GroupWells and GroupMean all read it, so it must be set
        /// before Calculate for those modules.
        /// </summary>
        public Dictionary<string, double[]> ParentItem { get; set; }

        public PlateLayout PlateLayout { get; set; }

        public Protocol Protocol { get; set; }

        public Step Step { get; set; }

        /// <summary>
        /// Null until RetrieveStepParameters runs for a ResultStep, and it stays null for any other
        /// kind of step.
        /// </summary>
        protected List<Dictionary<string, double[]>> InputItems { get; private set; }

        public void Initialize()
        {
            // Only the entries go, not the dictionary, so children holding it as ParentItem see
            // the new values. Map and Reduce overwrite by key without clearing, so wells from an
            // earlier run survive unless this runs first.
            Item.Clear();
        }

        public void RetrieveStepParameters(ResultTree tree)
        {
            if (Step is ResultStep resultStep)
            {
                // Holds each input module's Item dictionary itself, in Inputs order, so the first
                // input becomes formula column A. An id that is missing from the tree makes Find
                // return null, and this line then throws.
                InputItems = resultStep.Inputs.Select(id => tree.Find(id).Calculation.Item).ToList();
            }
        }

        public abstract void Calculate();

        public void LogResult(string timestamp)
        {
            // A null timestamp gives plain lines such as "MeasurementStep A1: 2 4"; the label is
            // the step's type name, not the module's.
            var prefix = timestamp == null ? "" : timestamp + " ";
            foreach (var entry in Item)
            {
                Trace.WriteLine($"{prefix}{Step.GetType().Name} {entry.Key}: {string.Join(" ", entry.Value)}");
            }
        }

        protected void Map(Func<double, double> function)
        {
            foreach (var entry in ParentItem)
            {
                // Keeps each series' length and the parent's key order, e.g. [10, 12] minus 3
                // gives [7, 9].
                Item[entry.Key] = entry.Value.Select(function).ToArray();
            }
        }

        protected void Reduce(Func<double[], double> function)
        {
            foreach (var entry in ParentItem)
            {
                // Each series collapses to one value, e.g. [10, 12] becomes 12 under Max.
                Item[entry.Key] = new[] { function(entry.Value) };
            }
        }

        // The parent's wells in the step's Group.
        protected List<string> GroupWells()
        {
            // Wells missing from the layout get a null group and match only a null Group; the cast
            // throws for a Step that is not a ResultStep.
            return ParentItem.Keys.Where(well => PlateLayout.Groups.GetValueOrDefault(well) == ((ResultStep)Step).Group).ToList();
        }

        // The wells present in every input.
        protected IEnumerable<string> InputWells()
        {
            // Keeps the first input's key order and skips any well that another input lacks; with
            // no inputs, InputItems[0] throws.
            return InputItems[0].Keys.Where(well => InputItems.All(input => input.ContainsKey(well)));
        }

        protected double GroupMean()
        {
            // Uses only each well's first value, so Blank wells A1 [2, 4] and A2 [4, 6] give (2 +
            // 4) / 2 = 3. An empty group makes Average throw.
            return GroupWells().Average(well => ParentItem[well][0]);
        }

        // Least-squares line y = m * x + b.
        protected static (double m, double b) Fit(IList<double> x, IList<double> y)
        {
            double meanX = x.Average(), meanY = y.Average();
            // Slope is the sum of dx·dy over the sum of dx², so x 1, 2 with y 13, 23 gives m = 10
            // and b = 18 - 15 = 3. If all x are equal, the denominator is zero.
            var m = x.Zip(y, (xi, yi) => (xi - meanX) * (yi - meanY)).Sum() / x.Sum(xi => (xi - meanX) * (xi - meanX));
            return (m, meanY - m * meanX);
        }
    }

    public class RawMeasurement : CalculationModule
    {
        /// <summary>
        /// Inclusive time window in seconds; null keeps every result.
        /// </summary>
        private readonly Tuple<int, int> _refTimes;

        public RawMeasurement(Tuple<int, int> refTimes)
        {
            _refTimes = refTimes;
        }

        public List<Result> Results { get; set; }

        public override void Calculate()
        {
            // With the window (0, 60), a reading at 100 s is dropped.
            var inWindow = Results.Where(r => _refTimes == null || (r.Time >= _refTimes.Item1 && r.Time <= _refTimes.Item2));
            // Sorting before grouping keeps each well's series in time order, and wells come out
            // in the order of their earliest reading.
            foreach (var well in inWindow.OrderBy(r => r.Time).GroupBy(r => r.Well))
            {
                Item[well.Key] = well.Select(r => r.Value).ToArray();
            }
        }
    }

    public class AverageSDCV : CalculationModule
    {
        public override void Calculate()
        {
            // Output is keyed by group name, one entry per layout group with a well in the parent,
            // in the order the layout first lists each group.
            foreach (var group in PlateLayout.Groups.Where(g => ParentItem.ContainsKey(g.Key)).GroupBy(g => g.Value))
            {
                var values = group.Select(g => ParentItem[g.Key][0]).ToList();
                var mean = values.Average();
                // Sample SD with n - 1: Std readings 13 and 23 give mean 18, SD √50 and CV
                // 100·√50/18. A one-well group divides 0 by 0 and yields NaN.
                var sd = Math.Sqrt(values.Sum(v => (v - mean) * (v - mean)) / (values.Count - 1));
                Item[group.Key] = new[] { mean, sd, 100 * sd / mean };
            }
        }
    }

    public class Normalization : CalculationModule
    {
        public override void Calculate()
        {
            var mean = GroupMean();
            // Percent of the group mean: with a Blank mean of 3, a reading of 12 becomes 400.
            Map(v => v * 100 / mean);
        }
    }

    public class CustomFormula : CalculationModule
    {
        protected virtual string Formula => ((CustomFormulaStep)Step).Formula;

        // Inputs are columns A, B, C... and the formula an expression column.
        public override void Calculate()
        {
            var table = new DataTable();
            for (var i = 0; i < InputItems.Count; i++)
            {
                table.Columns.Add(((char)('A' + i)).ToString(), typeof(double));
            }
            // DataTable evaluates this expression column for each added row, so the formula may
            // name only the columns A, B, C... created above.
            table.Columns.Add("Result", typeof(double), Formula);
            foreach (var well in InputWells())
            {
                // Each row holds every input's first value for one well, e.g. A*B+C with 12, 11
                // and 2 gives 134.
                var row = table.Rows.Add(InputItems.Select(input => (object)input[well][0]).ToArray());
                Item[well] = new[] { (double)row["Result"] };
            }
        }
    }

    public class BasicCalculation : CustomFormula
    {
        /// <summary>
        /// Operator '-' yields "A-B", so 12 - 11 gives 1; any inputs beyond two still get columns
        /// but go unread.
        /// </summary>
        protected override string Formula => "A" + ((BasicCalculationStep)Step).Operator + "B";
    }

    public class SpectralReduction : CalculationModule
    {
        public override void Calculate()
        {
            Reduce(series => series.Max());
        }
    }

    public class BlankSubtraction : CalculationModule
    {
        public override void Calculate()
        {
            var blank = GroupMean();
            Map(v => v - blank);
        }
    }

    public class DilutionCorrection : CalculationModule
    {
        public override void Calculate()
        {
            // Every reading is multiplied, e.g. 12 with Factor 2 becomes 24.
            Map(v => v * ((DilutionCorrectionStep)Step).Factor);
        }
    }

    public class StandardCurve : CalculationModule
    {
        public override void Calculate()
        {
            var standards = GroupWells();
            // Fits the standards' first readings against their concentrations and then inverts the
            // line: B1 (1, 13) and B2 (2, 23) give m = 10 and b = 3, so 12 maps to 0.9. Each
            // standard needs a Concentrations entry.
            var (m, b) = Fit(standards.Select(w => PlateLayout.Concentrations[w]).ToList(), standards.Select(w => ParentItem[w][0]).ToList());
            Map(v => (v - b) / m);
        }
    }

    public class DoseResponse : CalculationModule
    {
        // The dose at the middle of the response range.
        public override void Calculate()
        {
            var wells = GroupWells();
            var values = wells.Select(w => ParentItem[w][0]).ToList();
            // Response is fitted against log10 of concentration, so concentrations must be
            // positive.
            var (m, b) = Fit(wells.Select(w => Math.Log10(PlateLayout.Concentrations[w])).ToList(), values);
            var mid = (values.Max() + values.Min()) / 2;
            // Inverts the fit at the midpoint of the observed range: with 13 at dose 1 and 23 at
            // dose 2, mid = 18 and the result is 10^(log10 2 / 2) = √2. Only the EC50 key is
            // written.
            Item["EC50"] = new[] { Math.Pow(10, (mid - b) / m) };
        }
    }

    public class Classification : CalculationModule
    {
        public override void Calculate()
        {
            // The threshold is inclusive, so 12 against 12 gives 1.
            Map(v => v >= ((ClassificationStep)Step).Threshold ? 1 : 0);
        }
    }

    public class QualityControl : CalculationModule
    {
        public override void Calculate()
        {
            var step = (QualityControlStep)Step;
            var mean = GroupMean();
            // Keyed by group name as [mean, pass flag]; the bounds are inclusive, so a Blank mean
            // of 3 within 2..3 gives 1.
            Item[step.Group] = new[] { mean, step.Min <= mean && mean <= step.Max ? 1 : 0 };
        }
    }

    public class KineticReduction : CalculationModule
    {
        // The slope over the reading index 0, 1, 2...
        public override void Calculate()
        {
            // [10, 12] over indices 0 and 1 gives a slope of 2; a one-reading series leaves the
            // fit's denominator at zero.
            Reduce(series => Fit(series.Select((v, i) => (double)i).ToList(), series).m);
        }
    }

    public class MultipointReduction : CalculationModule
    {
        public override void Calculate()
        {
            Reduce(series => series.Average());
        }
    }

    public class Merge : CalculationModule
    {
        public override void Calculate()
        {
            foreach (var well in InputWells())
            {
                // Concatenates each input's series in input order, e.g. [12] and [11] become [12,
                // 11].
                Item[well] = InputItems.SelectMany(input => input[well]).ToArray();
            }
        }
    }

    public class Graph : CalculationModule
    {
        public override void Calculate()
        {
            Map(v => v);
        }
    }

    public class PLC : CalculationModule
    {
        public override void Calculate()
        {
            // 12 with a Pathlength of 0.5 becomes 24.
            Map(v => v / ((PathlengthCorrectionStep)Step).Pathlength);
        }
    }
}
