/*
 * Defines the raw reading record and the result-step kinds that calculation modules pair with,
 * each carrying the settings its module reads. Group selects layout wells for group-based modules.
 * Inputs lists further steps, by id, whose outputs a module reads besides its parent's.
 */
using System;
using System.Collections.Generic;
using Brimerel.MIP.Platform.Domain;

namespace Brimerel.MIP.Reader.Domain
{
    public class Result
    {
        public ProtocolStep ProtocolStep { get; set; }

        public string Well { get; set; }

        // Seconds from the step's start.
        public int Time { get; set; }

        public double Value { get; set; }
    }

    public abstract class ResultStep : Step
    {
        /// <summary>
        /// Compared to layout group names by GroupWells; QualityControl also uses it as its output
        /// key.
        /// </summary>
        public string Group { get; set; }

        // Steps read besides the parent, in order; each earlier in tree order than this one.
        public List<Guid> Inputs { get; set; } = new List<Guid>();
    }

    public class AverageSDCVStep : ResultStep
    {
    }

    public class NormalizationStep : ResultStep
    {
    }

    public class BasicCalculationStep : ResultStep
    {
        // One of + - * /.
        public char Operator { get; set; }
    }

    public class CustomFormulaStep : ResultStep
    {
        // The inputs are named A, B, C... in order.
        public string Formula { get; set; }
    }

    public class SpectralReductionStep : ResultStep
    {
    }

    public class BlankSubtractionStep : ResultStep
    {
    }

    public class DilutionCorrectionStep : ResultStep
    {
        /// <summary>
        /// Multiplies every reading of the parent.
        /// </summary>
        public double Factor { get; set; }
    }

    public class StandardCurveStep : ResultStep
    {
    }

    public class DoseResponseStep : ResultStep
    {
    }

    public class ClassificationStep : ResultStep
    {
        /// <summary>
        /// Readings at or above this become 1, and all others become 0.
        /// </summary>
        public double Threshold { get; set; }
    }

    public class QualityControlStep : ResultStep
    {
        /// <summary>
        /// Min and Max are both inclusive bounds on the group mean.
        /// </summary>
        public double Min { get; set; }

        public double Max { get; set; }
    }

    public class KineticReductionStep : ResultStep
    {
    }

    public class MultipointReductionStep : ResultStep
    {
    }

    public class MergeDataStep : ResultStep
    {
    }

    public class GraphStep : ResultStep
    {
    }

    public class PathlengthCorrectionStep : ResultStep
    {
        // In cm.
        public double Pathlength { get; set; }
    }
}
