/*
 * Mirrors a protocol's step hierarchy as a tree of nodes, each able to carry a calculation module.
 * ResultTreeBuilder makes one root per protocol step and recurses through Step.Children.
 * ResultTree walks the nodes depth-first, parent before children, both to apply an action and to
 * find a step by id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Reader.Calculations;

namespace Brimerel.MIP.Reader.ResultDataStructures
{
    public class ResultTreeNode
    {
        public Step Step { get; set; }

        public ResultTreeNode Parent { get; set; }

        public List<ResultTreeNode> Children { get; set; }

        public CalculationModule Calculation { get; set; }
    }

    public class ResultTree
    {
        public List<ResultTreeNode> Roots { get; set; }

        // Each parent before its children, in step order.
        public void TraverseTree(Action<ResultTreeNode> action)
        {
            foreach (var node in Roots.SelectMany(Nodes))
            {
                action(node);
            }
        }

        /// <summary>
        /// Linear pre-order search that returns null when no node has the id, and the first match
        /// if ids repeat.
        /// </summary>
        public ResultTreeNode Find(Guid stepId)
        {
            return Roots.SelectMany(Nodes).FirstOrDefault(node => node.Step.Id == stepId);
        }

        private static IEnumerable<ResultTreeNode> Nodes(ResultTreeNode node)
        {
            // Pre-order: the node itself, then each child's subtree in list order.
            return node.Children.SelectMany(Nodes).Prepend(node);
        }
    }

    public static class ResultTreeBuilder
    {
        public static ResultTree BuildTree(Protocol protocol)
        {
            // Every protocol step becomes a root, whether or not it yields data.
            return new ResultTree { Roots = protocol.Steps.Select(step => BuildNode(step, null)).ToList() };
        }

        private static ResultTreeNode BuildNode(Step step, ResultTreeNode parent)
        {
            // The node exists before its children are built, so each child can point back to it as
            // Parent.
            var node = new ResultTreeNode { Step = step, Parent = parent };
            node.Children = step.Children.Select(child => BuildNode(child, node)).ToList();
            return node;
        }
    }
}
