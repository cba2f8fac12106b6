/*
 * A Windows Forms tree node that carries the SPQueryNode it displays in QueryNode.
 */
using System;
using System.Runtime.Serialization;
using System.Windows.Forms;

namespace JALVAVEL.QueryEngine
{
    [Serializable]
    public class SPQueryTreeNode : TreeNode
    {
        public SPQueryTreeNode()
        {
        }

        /// <summary>
        /// Only passes TreeNode's own data to the base, so a deserialized node has a null
        /// QueryNode.
        /// </summary>
        protected SPQueryTreeNode(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
        public SPQueryNode QueryNode { get; set; }
    }
}
