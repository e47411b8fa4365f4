/*
 * Owns the result tree for one protocol. The constructor builds the tree and attaches a
 * calculation to each node. DoCalculations walks the tree, runs each selected calculation in turn
 * and raises events, and LogResults logs every node again. The layout, protocol, reference times
 * and a timestamp are kept as state shared by the whole tree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Reader.Domain;
using Brimerel.MIP.Reader.ResultDataStructures;

namespace Brimerel.MIP.Reader.ResultHandling
{
    public class ResultHandler
    {
        #region Events
        public event EventHandler<ResultTreeNode> CalculationReady;
        /// <summary>
        /// This event is raised when the tree structure has been traversed to the bottom
        /// </summary>
        public event EventHandler<ResultTree> CalculationsUpdated;
        #endregion

        #region Fields
        /// <summary>
        /// Minute-resolution stamp fixed at construction, so every DoCalculations call on this
        /// handler logs under the same value.
        /// </summary>
        private string _timestamp;

        private PlateLayout _plateLayout;
        private Protocol _protocol;
        private System.Tuple<int, int> _refTimes;
        #endregion
                
        #region Properties
        public ResultTree ResultTree { get; set; }

        /// <summary>
        /// Empty Guid when no protocol is held.
        /// </summary>
        public Guid ProtocolId { get { return _protocol?.Id ?? Guid.Empty; } }
        #endregion

        #region Constructors

        public ResultHandler(Protocol protocol, IList<Result> results, PlateLayout layout, System.Tuple<int, int> refTimes)
        {
            ResultTree = ResultTreeBuilder.BuildTree(protocol);
          
            _plateLayout = layout;
            _protocol = protocol;
            _refTimes = refTimes;
            
            // The fields must be assigned before this call, because the per-node setup reads them.
            InitResultModules(results);
          
            _timestamp = DateTime.Now.ToString("yyyy-MM-dd HHmm");
        }
        #endregion

        #region Methods

        public void DoCalculations(List<Guid> includedSteps = null)
        {
            Action<ResultTreeNode> calculation = (node) =>
            {         
                // A null list means every step runs. Otherwise, steps whose Id is not listed are
                // skipped.
                if (includedSteps == null || includedSteps.Contains(node.Step.Id))
                {
                    if (node.Calculation != null)
                    {
                        // Order matters: reset first, then read parameters from the whole tree,
                        // then calculate, then log with the shared timestamp.
                        node.Calculation.Initialize();

                        node.Calculation.RetrieveStepParameters(ResultTree);

                        node.Calculation.Calculate();
                        
                        // log the results of the step
                        node.Calculation.LogResult(_timestamp);

                        // Raised for each node as soon as its result is ready, before the
                        // traversal continues.
                        CalculationReady?.Invoke(this, node);
                    }
                }
            };

            ResultTree.TraverseTree(calculation);

            // Raised once after the whole traversal, even when no node ran.
            CalculationsUpdated?.Invoke(this, ResultTree);
        }

        public void LogResults()
        {
            Action<ResultTreeNode> logResult = (node) =>
            {
                if(node.Calculation!= null)
                {
                    // Logs with a null timestamp, unlike DoCalculations.
                    node.Calculation.LogResult(null);
                }
            };

            ResultTree.TraverseTree(logResult);
        }
               
        private void InitResultModules(IList<Result> results)
        {
            Action<ResultTreeNode> initCalculation = (node) =>
            {
                CalculationResolver.SetCalculation(node, results, _plateLayout, _protocol, _refTimes);
            };

            ResultTree.TraverseTree(initCalculation);

        }
        #endregion
    }
}
