/*
 * Checks ResultHandler end to end on one measurement step with five wells and two in-window
 * readings each. Each test attaches result steps under the shared measurement step with Add, then
 * calls Handler once. Handler puts the measurement first in the protocol and builds the handler
 * over the readings and the layout. The tests cover each module's final value, recalculation of
 * listed steps only, trace logging and rejection of a bare Step.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Reader.Calculations;
using Brimerel.MIP.Reader.Domain;
using Brimerel.MIP.Reader.ResultHandling;
using Xunit;

namespace Brimerel.MIP.Reader.Tests;

public class ResultHandlerTests
{
    private readonly MeasurementStep _measurement = new MeasurementStep();
    private readonly Protocol _protocol = new Protocol();

    /// <summary>
    /// Inputs become the given steps' ids in order, so the first is column A; each step is attached
    /// directly under the measurement.
    /// </summary>
    private T Add<T>(T step, params Step[] inputs) where T : ResultStep
    {
        step.Inputs = inputs.Select(input => input.Id).ToList();
        _measurement.Children.Add(step);
        return step;
    }

    // Readings at 0 s and 30 s (2 more) per well, and one at 100 s outside the window.
    private ResultHandler Handler()
    {
        // Inserted at index 0, so Roots[0] is the measurement; each test calls Handler only once.
        _protocol.Steps.Insert(0, _measurement);
        var layout = new PlateLayout
        {
            Groups = { ["A1"] = "Blank", ["A2"] = "Blank", ["C1"] = "Sample", ["B1"] = "Std", ["B2"] = "Std" },
            Concentrations = { ["B1"] = 1, ["B2"] = 2 }
        };
        var first = new[] { ("A1", 2), ("A2", 4), ("B1", 13), ("B2", 23), ("C1", 10) };
        // Value is the base plus t / 15, so A1 reads 2 then 4 and C1 reads 10 then 12.
        var results = first.SelectMany(w => new[] { 0, 30 }.Select(t => new Result { ProtocolStep = _measurement, Well = w.Item1, Time = t, Value = w.Item2 + t / 15 }))
            .Append(new Result { ProtocolStep = _measurement, Well = "C1", Time = 100, Value = 1000 }).ToList();
        return new ResultHandler(_protocol, results, layout, Tuple.Create(0, 60));
    }

    [Fact]
    public void EveryModuleCalculates()
    {
        _protocol.Steps.AddRange(new Step[] { new ProtocolStep(), new DispenseStep() });
        var spectral = Add(new SpectralReductionStep());
        var multipoint = Add(new MultipointReductionStep());
        var kinetic = Add(new KineticReductionStep());
        // The last value of each step's last entry: well C1, the Std group or EC50.
        var expected = new (Step Step, double Value)[]
        {
            (_measurement, 12),
            (spectral, 12),
            (multipoint, 11),
            (kinetic, 2),
            (Add(new AverageSDCVStep()), 100 * Math.Sqrt(50) / 18),
            (Add(new NormalizationStep { Group = "Blank" }), 400),
            (Add(new BlankSubtractionStep { Group = "Blank" }), 9),
            (Add(new DilutionCorrectionStep { Factor = 2 }), 24),
            (Add(new StandardCurveStep { Group = "Std" }), 0.9),
            (Add(new DoseResponseStep { Group = "Std" }), Math.Sqrt(2)),
            (Add(new ClassificationStep { Threshold = 12 }), 1),
            (Add(new QualityControlStep { Group = "Blank", Min = 2, Max = 3 }), 1),
            (Add(new GraphStep()), 12),
            (Add(new PathlengthCorrectionStep { Pathlength = 0.5 }), 24),
            (Add(new BasicCalculationStep { Operator = '-' }, spectral, multipoint), 1),
            (Add(new CustomFormulaStep { Formula = "A*B+C" }, spectral, multipoint, kinetic), 134),
            (Add(new MergeDataStep(), spectral, multipoint), 11)
        };
        var handler = Handler();

        handler.DoCalculations();

        // Roots are the measurement, the ProtocolStep and the DispenseStep: the plain ProtocolStep
        // gets no module, while the DispenseStep gets a RawMeasurement.
        Assert.Null(handler.ResultTree.Roots[1].Calculation);
        Assert.IsType<RawMeasurement>(handler.ResultTree.Roots[2].Calculation);
        foreach (var (step, value) in expected)
        {
            // Compares to six decimal places, which absorbs rounding in the √2 and CV values.
            Assert.Equal(value, handler.ResultTree.Find(step.Id).Calculation.Item.Values.Last().Last(), 6);
        }
    }

    [Fact]
    public void ListedStepsAloneRecalculateFromTheKeptParentOutput()
    {
        var blank = Add(new BlankSubtractionStep { Group = "Blank" });
        var dilution = new DilutionCorrectionStep { Factor = 2 };
        blank.Children.Add(dilution);
        var handler = Handler();
        handler.DoCalculations();
        var ready = new List<Step>();
        handler.CalculationReady += (sender, node) => ready.Add(node.Step);
        // Had the blank step rerun with Sample (mean 10), C1 would become [0, 2] and the dilution
        // 6; 27 = 9 × 3 shows the kept Blank output [7, 9] was used.
        blank.Group = "Sample";
        dilution.Factor = 3;

        handler.DoCalculations(new List<Guid> { dilution.Id });

        // Only the listed step raises CalculationReady.
        Assert.Equal(new Step[] { dilution }, ready);
        Assert.Equal(27, handler.ResultTree.Find(dilution.Id).Calculation.Item["C1"][1]);
    }

    [Fact]
    public void LogsTimestampedWhileCalculatingAndPlainAfter()
    {
        Add(new BlankSubtractionStep { Group = "Blank" });
        var handler = Handler();
        var listener = new TextWriterTraceListener(new StringWriter());
        Trace.Listeners.Add(listener);
        handler.DoCalculations();
        handler.LogResults();
        Trace.Listeners.Remove(listener);

        var lines = listener.Writer.ToString().Split(Environment.NewLine);
        // Entries 0–4 are the measurement's five wells and 5–9 the blank step's, each with a
        // timestamp prefix during DoCalculations. LogResults then writes without one, starting at
        // entry 10.
        Assert.Matches(@"^\d{4}-\d\d-\d\d \d{4} BlankSubtractionStep C1: 7 9$", lines[9]);
        Assert.Equal("MeasurementStep A1: 2 4", lines[10]);
    }

    [Fact]
    public void StepOfNeitherKindIsRejected()
    {
        _protocol.Steps.Add(new Step());

        // Building the handler throws for a Step that is neither a ProtocolStep nor a ResultStep.
        Assert.Throws<ArgumentException>(() => Handler());
    }
}
