/*
 * Picks and configures the calculation object for one result-tree node, based on the runtime type
 * of the node's step. Measurement and dispense steps get a raw-measurement calculation fed with
 * the results recorded for that step, and other protocol steps get none. Result steps get the
 * matching processing module, wired to the layout, the protocol and, for most types, the parent
 * node's output item. A step that is neither a protocol step nor a result step is rejected with an
 * exception.
 */
using System.Collections.Generic;
using System.Linq;
using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Reader.Calculations;
using Brimerel.MIP.Reader.Domain;
using Brimerel.MIP.Reader.ResultDataStructures;

namespace Brimerel.MIP.Reader.ResultHandling
{
    /// <summary>
    /// Set the correct calculation module for the results.
    /// </summary>
    public class CalculationResolver
    {
        /// <summary>
        /// Sets node.Calculation from node.Step. refTimes is passed only to raw measurements, while
        /// the protocol is given only to result-step calculations.
        /// </summary>
        public static void SetCalculation(ResultTreeNode node, IList<Result> results, PlateLayout layout, Protocol protocol, System.Tuple<int, int> refTimes)
        {

              if(node.Step is ProtocolStep)
            {
                if (node.Step is MeasurementStep || node.Step is DispenseStep)
                {
                    node.Calculation = new RawMeasurement(refTimes);
                    // Keeps only the results whose protocol step Id equals this node's step Id, so
                    // each raw node sees just its own readings. A step with no readings gets an
                    // empty list.
                    var rawResults = results.Where(r => r.ProtocolStep.Id == node.Step.Id).ToList();
                    (node.Calculation as RawMeasurement).Results = rawResults;
                    node.Calculation.PlateLayout = layout;    

                    // Raw measurements are the inputs of the tree, so they take no parent item.
                    node.Calculation.ParentItem = null;
                    node.Calculation.Step = node.Step;
                    return;
                }
                  
                // Other protocol steps produce no data of their own. A null calculation makes the
                // handler skip them when calculating and logging.
                node.Calculation = null;

                return;
                  
            }

            else if (node.Step is ResultStep)
            {
                // Most result calculations are handed their parent's output item. The basic
                // calculation, custom formula and merge branches clear this flag, so they are not
                // given one here.
                var isParentItemSet = true;
                if (node.Step is AverageSDCVStep)
                {
                    node.Calculation = new AverageSDCV();
                }
                else if (node.Step is NormalizationStep)
                {
                    node.Calculation = new Normalization();
                }
                else if (node.Step is BasicCalculationStep)
                {
                    node.Calculation = new BasicCalculation();
                    isParentItemSet = false;
                }
                else if (node.Step is CustomFormulaStep)
                {
                    node.Calculation = new CustomFormula();
                    isParentItemSet = false;
                }
                else if (node.Step is SpectralReductionStep)
                {
                    node.Calculation = new SpectralReduction();
                }
                else if (node.Step is BlankSubtractionStep)
                {
                    node.Calculation = new BlankSubtraction();
                }
                else if (node.Step is DilutionCorrectionStep)
                {
                    node.Calculation = new DilutionCorrection();
                }
                else if (node.Step is StandardCurveStep)
                {
                    node.Calculation = new StandardCurve();
                }
                else if (node.Step is DoseResponseStep)
                {
                    node.Calculation = new DoseResponse();
                }
                else if (node.Step is ClassificationStep)
                {
                    node.Calculation = new Classification();
                }
                else if (node.Step is QualityControlStep)
                {
                    node.Calculation = new QualityControl();

                }
                else if (node.Step is KineticReductionStep)
                {
                    node.Calculation = new KineticReduction();
                }
                else if (node.Step is MultipointReductionStep)
                {
                    node.Calculation = new MultipointReduction();
                }
                else if (node.Step is MergeDataStep)
                {
                    node.Calculation = new Merge();
                    isParentItemSet = false;
                }
                else if (node.Step is GraphStep)
                {
                    node.Calculation = new Graph();
                }
                else if (node.Step is PathlengthCorrectionStep)
                {
                    node.Calculation = new PLC();
                }

                if (isParentItemSet)
                {
                    // Reads the parent's output item at setup time. The parent node must therefore
                    // already have a calculation assigned, or this line throws a
                    // NullReferenceException.
                    node.Calculation.ParentItem = node.Parent.Calculation.Item;
                }

                node.Calculation.PlateLayout = layout;
                node.Calculation.Protocol = protocol;
                node.Calculation.Step = node.Step;
            }           
            else {
                // Steps that are neither protocol steps nor result steps cannot be resolved.
                throw new System.ArgumentException();
            }   
        }
    }
}
