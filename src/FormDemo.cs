/*
 * Runs a step-by-step NHibernate demo from a fixed-size window in which each button enables the
 * next: configure, clear the Employee table, save two employees, load them back, compare, delete
 * one and display what remains. The configure handler builds the session factory and one shared
 * session, which the insert, load, delete and display handlers all reuse. Clearing opens its own
 * short-lived session to run raw SQL. myInitialObjects holds the in-memory employees and
 * myFinalObjects the loaded ones, so comparing needs both filled. ReInitialize resets the button
 * chain, and Dispose closes the shared session and factory.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

using System.Data.SqlClient;
using NHibernate;
using NHibernate.Cfg;

    
namespace NHibernateBasics
{
    /// <summary>
    /// Class to demonstrate the NHibernate functionalities
    /// </summary>
    public class FormDemo : Form
    {
        /// <summary>
        /// Configuration object
        /// </summary>
        Configuration myConfiguration = null;
        /// <summary>
        /// SessionFactory object
        /// </summary>
        ISessionFactory mySessionFactory = null;
        /// <summary>
        /// Session object
        /// </summary>
        ISession mySession = null;
        /// <summary>
        /// Array to hold objects for data insertion
        /// </summary>
        Employee[] myInitialObjects = null;
        /// <summary>
        /// Array to hold objects retrieved from DB
        /// </summary>
        Employee[] myFinalObjects = null;

        /// <summary>
        /// Only Configure starts enabled. Each handler enables the button for the next step, so the
        /// handlers run in on-screen order.
        /// </summary>
        private System.Windows.Forms.Button myButtonConfigure;
        private System.Windows.Forms.Button myButtonClearDB;
        private System.Windows.Forms.Button myButtonInsertData;
        private System.Windows.Forms.Button myButtonRetrieveData;
        private System.Windows.Forms.Button myButtonCompare;
        private System.Windows.Forms.Button myButtonDelete;
        private System.Windows.Forms.Button myButtonDisplay;
        private System.Windows.Forms.Label myLabelStatus;

        /// <summary>
        /// Required designer variable
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        
        /// <summary>
        /// Constructor for FormDemo
        /// </summary>
        public FormDemo()
        {
            // Creates the controls and wires each Click handler, leaving every button but
            // Configure disabled.
            InitializeComponent();
        }

        /// <summary>
        /// Click event handler for Button Configure
        /// </summary>
        /// <param name="sender">Object triggering event</param>
        /// <param name="e">EventArgs parameter</param>
        private void myButtonConfigure_Click(object sender, EventArgs e)
        {
            ReInitialize();
            // Configure restarts the whole sequence, so Display, which ReInitialize leaves alone,
            // is switched off here too.
            myButtonDisplay.Enabled = false;

            //close existing sessions and close existing session factory, if any.
            if (mySession != null && mySession.IsOpen)
                mySession.Close();
            // The old session is closed first, and only then the factory that created it. Both are
            // then replaced below.
            if (mySessionFactory != null && !mySessionFactory.IsClosed)
                mySessionFactory.Close();

            //Initialize new objects
            myInitialObjects = new Employee[2];
            // Both arrays hold two entries, and the load and compare loops rely on these lengths.
            myFinalObjects = new Employee[2];
            
            //Configure
            myConfiguration = new Configuration();
            // With no arguments, Configure reads NHibernate's default configuration source, which
            // must supply the connection and the Employee mapping.
            myConfiguration.Configure();
            mySessionFactory = myConfiguration.BuildSessionFactory();
            // This single session stays open across clicks, so the entities saved, loaded and
            // deleted later all live in its cache.
            mySession = mySessionFactory.OpenSession();

            //Create the objects to be saved
            Employee jack = new Employee();
            jack.Name = "Jack";
            myInitialObjects[0] = jack;
            Employee jill = new Employee();
            jill.Name = "Jill";
            myInitialObjects[1] = jill;

            //Update Status & Button availability
            myLabelStatus.Text = "Configuration over...";
            // The next step is clearing the table; the other steps stay disabled until it runs.
            myButtonClearDB.Enabled = true;
        }

        /// <summary>
        /// Click event handler for myButtonClearDB
        /// </summary>
        /// <param name="sender">Object that trggered the event</param>
        /// <param name="e">EventArgs parameter</param>
        private void myButtonClearDB_Click(object sender, EventArgs e)
        {
            // This session exists only for this statement and is disposed when the block ends. The
            // shared session is not used here.
            using (ISession s = mySessionFactory.OpenSession())
            {
                // The as cast gives a SqlConnection only when the configured driver uses one.
                // Otherwise the value is null.
                SqlConnection sqlConnection1 = s.Connection as SqlConnection;
                
                // The raw SQL removes every Employee row and runs outside NHibernate, so nothing
                // in the shared session's cache changes.
                SqlCommand cmd = new SqlCommand("Delete from Employee", sqlConnection1);
                cmd.ExecuteNonQuery();
            }

            myLabelStatus.Text = "Database cleaned...";
            myButtonInsertData.Enabled = true;
        }
        
        /// <summary>
        /// Click event handler for myButtonInsert
        /// </summary>
        /// <param name="sender">Object trggering the event</param>
        /// <param name="e">EventArgs parameter</param>
        private void myButtonInsertData_Click(object sender, EventArgs e)
        {
            // Both saves go in one transaction. Neither row is written unless Commit runs.
            using (ITransaction Transaction = mySession.BeginTransaction())
            {
                mySession.Save(myInitialObjects[0]);
                mySession.Save(myInitialObjects[1]);
                // mySession.Transaction is the session's current transaction, the one begun in the
                // using statement above.
                mySession.Transaction.Commit();
            }

            myLabelStatus.Text = "Data saved to database...";
            myButtonRetrieveData.Enabled = true;
        }
        
        /// <summary>
        /// Click event handler for myButtonRetrieveData
        /// </summary>
        /// <param name="sender">Object trggering the event</param>
        /// <param name="e">EventArgs parameter</param>
        private void myButtonRetrieveData_Click(object sender, EventArgs e)
        {
            using (ITransaction Transaction = mySession.BeginTransaction())
            {
                // The criteria has no restrictions or ordering, so it returns every Employee row
                // in whatever order the database gives.
                ICriteria crit = mySession.CreateCriteria<Employee>();

                IList<Employee> myDBObjects = crit.List<Employee>();

                // Only the first two rows are copied. With fewer than two rows, myDBObjects[i]
                // throws before reaching the missing index.
                for (int i = 0; i < myFinalObjects.Length; i++)
                {
                    myFinalObjects[i] = myDBObjects[i];
                    MessageBox.Show("ID: " + myFinalObjects[i].ID +
                            " Name: " + myFinalObjects[i].Name);
                }

                //Even by not calling commit on Transaction will work
                //Commit() actually not required here, as we are not
                //performing any database modification meaningfully, but
                // still a commit is being called on Transaction.
                mySession.Transaction.Commit();
            }
            
            myLabelStatus.Text = "Data loading completed...";
            myButtonCompare.Enabled = true;
        }
        
        /// <summary>
        /// Click event handler for myButtonCompare
        /// </summary>
        /// <param name="sender">Object that trggered the event</param>
        /// <param name="e">EventArgs parameter</param>
        private void myButtonCompare_Click(object sender, EventArgs e)
        {
            StringBuilder buffer = new StringBuilder();

            // Employee does not override Equals, so each result compares references. Because both
            // saves and the load used the same session, a loaded row can be the very instance that
            // was saved.
            for (int i = 0; i < myInitialObjects.Length; i++)
            {
                buffer.AppendLine("Comparing Class Object " +
                            myInitialObjects[i].Name +
                            " and DB Object " +
                            myFinalObjects[i].Name + ". Result = " +
                            myInitialObjects[i].Equals(myFinalObjects[i]).ToString());
            }

            MessageBox.Show(buffer.ToString());

            myLabelStatus.Text = "Comparision over...";
            myButtonDelete.Enabled = true;
        }
        
        /// <summary>
        /// Click event handler for myButtonDelete
        /// </summary>
        /// <param name="sender">Object that triggered the event</param>
        /// <param name="e">EventArgs parameter</param>
        private void myButtonDelete_Click(object sender, EventArgs e)
        {
            using (ITransaction Transaction = mySession.BeginTransaction())
            {
                // Only Jack, at index 0, is deleted. Jill stays in the table for the display step.
                mySession.Delete(myInitialObjects[0]);
                mySession.Transaction.Commit();
            }

            myButtonDisplay.Enabled = true;
            // ReInitialize clears the status label, so it runs before the label is set. Otherwise
            // the message would be erased.
            ReInitialize();
            myLabelStatus.Text = "Employee 'Jack' deleted...";
        }
        
        /// <summary>
        /// Click event handler for myButtonDisplay
        /// </summary>
        /// <param name="sender">Object that triggered the event</param>
        /// <param name="e">EventArgs parameter</param>
        private void myButtonDisplay_Click(object sender, EventArgs e)
        {
            using (ITransaction Transaction = mySession.BeginTransaction())
            {
                ICriteria crit = mySession.CreateCriteria<Employee>();

                // Lists whatever rows remain after the delete, through the same shared session. No
                // Commit is called, since nothing is modified.
                IList<Employee> myDBObjects = crit.List<Employee>();
                StringBuilder buffer = new StringBuilder();

                foreach (var item in myDBObjects)
                    buffer.AppendLine("ID: " + item.ID +
                        " Name: " + item.Name);

                MessageBox.Show(buffer.ToString());

                // After display only Configure stays enabled, so a new run has to start from
                // configuration.
                ReInitialize();
                myButtonDisplay.Enabled = false;
            }
        }

        /// <summary>
        /// Reset Button availability
        /// </summary>
        private void ReInitialize()
        {
            // Configure is never disabled here, and Display is enabled or disabled by the callers
            // themselves.
            myButtonClearDB.Enabled = false;
            myButtonInsertData.Enabled = false;
            myButtonRetrieveData.Enabled = false;
            myButtonCompare.Enabled = false;
            myButtonDelete.Enabled = false;
            myLabelStatus.Text = string.Empty;
        }

        /// <summary>
        /// Dispose off unused resources
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose(bool disposing)
        {
            // InitializeComponent always assigns components, so this block runs whenever disposing
            // is true.
            if (disposing && (components != null))
            {
                components.Dispose();
    
                // The shared session is closed before its factory, because the session depends on
                // the factory. Both exist only once Configure has run.
                if (mySession != null)
                {
                    mySession.Close();
                    mySession.Dispose();
                    mySessionFactory.Close();
                    mySessionFactory.Dispose();
                }
            }
            // Lets the base Form release its window and controls after this form's own resources.
            base.Dispose(disposing);
        }

        /// <summary>
        /// Initialize the form
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.myButtonConfigure = new System.Windows.Forms.Button();
            this.myButtonClearDB = new System.Windows.Forms.Button();
            this.myButtonInsertData = new System.Windows.Forms.Button();
            this.myButtonRetrieveData = new System.Windows.Forms.Button();
            this.myButtonCompare = new System.Windows.Forms.Button();
            this.myButtonDelete = new System.Windows.Forms.Button();
            this.myButtonDisplay = new System.Windows.Forms.Button();
            this.myLabelStatus = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // myButtonConfigure
            // 
            this.myButtonConfigure.Location = new System.Drawing.Point(13, 11);
            this.myButtonConfigure.Name = "myButtonConfigure";
            this.myButtonConfigure.Size = new System.Drawing.Size(196, 41);
            this.myButtonConfigure.TabIndex = 1;
            this.myButtonConfigure.Text = "Configure";
            this.myButtonConfigure.UseVisualStyleBackColor = true;
            this.myButtonConfigure.Click += new System.EventHandler(this.myButtonConfigure_Click);
            // 
            // myButtonClearDB
            // 
            this.myButtonClearDB.Enabled = false;
            this.myButtonClearDB.Location = new System.Drawing.Point(13, 58);
            this.myButtonClearDB.Name = "myButtonClearDB";
            this.myButtonClearDB.Size = new System.Drawing.Size(196, 42);
            this.myButtonClearDB.TabIndex = 2;
            this.myButtonClearDB.Text = "Clear Database";
            this.myButtonClearDB.UseVisualStyleBackColor = true;
            this.myButtonClearDB.Click += new System.EventHandler(this.myButtonClearDB_Click);
            // 
            // myButtonInsertData
            // 
            this.myButtonInsertData.Enabled = false;
            this.myButtonInsertData.Location = new System.Drawing.Point(13, 106);
            this.myButtonInsertData.Name = "myButtonInsertData";
            this.myButtonInsertData.Size = new System.Drawing.Size(196, 42);
            this.myButtonInsertData.TabIndex = 3;
            this.myButtonInsertData.Text = "Save in Database\r\n<2 Employees - Jack && Jill>";
            this.myButtonInsertData.UseVisualStyleBackColor = true;
            this.myButtonInsertData.Click += new System.EventHandler(this.myButtonInsertData_Click);
            // 
            // myButtonRetrieveData
            // 
            this.myButtonRetrieveData.Enabled = false;
            this.myButtonRetrieveData.Location = new System.Drawing.Point(13, 154);
            this.myButtonRetrieveData.Name = "myButtonRetrieveData";
            this.myButtonRetrieveData.Size = new System.Drawing.Size(196, 42);
            this.myButtonRetrieveData.TabIndex = 4;
            this.myButtonRetrieveData.Text = "Load from Database";
            this.myButtonRetrieveData.UseVisualStyleBackColor = true;
            this.myButtonRetrieveData.Click += new System.EventHandler(this.myButtonRetrieveData_Click);
            // 
            // myButtonCompare
            // 
            this.myButtonCompare.Enabled = false;
            this.myButtonCompare.Location = new System.Drawing.Point(13, 202);
            this.myButtonCompare.Name = "myButtonCompare";
            this.myButtonCompare.Size = new System.Drawing.Size(196, 42);
            this.myButtonCompare.TabIndex = 5;
            this.myButtonCompare.Text = "Compare Objects";
            this.myButtonCompare.UseVisualStyleBackColor = true;
            this.myButtonCompare.Click += new System.EventHandler(this.myButtonCompare_Click);
            // 
            // myButtonDelete
            // 
            this.myButtonDelete.Enabled = false;
            this.myButtonDelete.Location = new System.Drawing.Point(12, 250);
            this.myButtonDelete.Name = "myButtonDelete";
            this.myButtonDelete.Size = new System.Drawing.Size(196, 42);
            this.myButtonDelete.TabIndex = 6;
            this.myButtonDelete.Text = "Delete Object\r\n<Employee - Jack>";
            this.myButtonDelete.UseVisualStyleBackColor = true;
            this.myButtonDelete.Click += new System.EventHandler(this.myButtonDelete_Click);
            // 
            // myButtonDisplay
            // 
            this.myButtonDisplay.Enabled = false;
            this.myButtonDisplay.Location = new System.Drawing.Point(12, 298);
            this.myButtonDisplay.Name = "myButtonDisplay";
            this.myButtonDisplay.Size = new System.Drawing.Size(196, 42);
            this.myButtonDisplay.TabIndex = 7;
            this.myButtonDisplay.Text = "Display Objects from Database";
            this.myButtonDisplay.UseVisualStyleBackColor = true;
            this.myButtonDisplay.Click += new System.EventHandler(this.myButtonDisplay_Click);
            // 
            // myLabelStatus
            // 
            this.myLabelStatus.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.myLabelStatus.Location = new System.Drawing.Point(0, 349);
            this.myLabelStatus.Name = "myLabelStatus";
            this.myLabelStatus.Size = new System.Drawing.Size(224, 23);
            this.myLabelStatus.TabIndex = 8;
            // 
            // FormDemo
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(224, 372);
            this.Controls.Add(this.myLabelStatus);
            this.Controls.Add(this.myButtonDisplay);
            this.Controls.Add(this.myButtonDelete);
            this.Controls.Add(this.myButtonCompare);
            this.Controls.Add(this.myButtonRetrieveData);
            this.Controls.Add(this.myButtonInsertData);
            this.Controls.Add(this.myButtonClearDB);
            this.Controls.Add(this.myButtonConfigure);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.Name = "FormDemo";
            this.Text = "NHibernate Basics";
            this.ResumeLayout(false);

        }
    }
}
