namespace Velnefen.Search
{
    partial class SubCategory
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.myTree = new System.Windows.Forms.TreeView();
            this.groupBox1.SuspendLayout();
            this.SuspendLayout();
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.myTree);
            this.groupBox1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.groupBox1.Location = new System.Drawing.Point(0, 0);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(140, 318);
            this.groupBox1.TabIndex = 0;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Sub Category";
            // 
            // myTree
            // 
            this.myTree.CheckBoxes = true;
            this.myTree.Dock = System.Windows.Forms.DockStyle.Fill;
            this.myTree.Location = new System.Drawing.Point(3, 15);
            this.myTree.Name = "myTree";
            this.myTree.Size = new System.Drawing.Size(134, 300);
            this.myTree.TabIndex = 0;
            this.myTree.BeforeCheck += new System.Windows.Forms.TreeViewCancelEventHandler(this.myTree_BeforeCheck);
            this.myTree.AfterCheck += new System.Windows.Forms.TreeViewEventHandler(this.myTree_AfterCheck);
            this.myTree.NodeMouseDoubleClick += new System.Windows.Forms.TreeNodeMouseClickEventHandler(this.myTree_NodeMouseDoubleClick);
            // 
            // SubCategory
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.groupBox1);
            this.Name = "SubCategory";
            this.Size = new System.Drawing.Size(140, 318);
            this.groupBox1.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.TreeView myTree;
    }
}
