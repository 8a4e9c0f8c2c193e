using System;

namespace NHibernateBasics
{
    /// <summary>
    /// Sample class to demonstrate NHibernate functionality
    /// </summary>
    public class Employee
    {
        /// <summary>
        /// Integer variable to represent Employee ID
        /// </summary>
        private int _ID;
        /// <summary>
        /// String variable to represent Employee's Name
        /// </summary>
        private string _Name;

        /// <summary>
        /// Property for _ID (ID of Employee)
        /// </summary>
        public virtual int ID
        {
            // Both properties are virtual because NHibernate needs to override mapped members when
            // it builds proxies.
            get { return _ID; }
            // NHibernate sets the ID when it saves and when it loads.
            set { _ID = value; }
        }
        /// <summary>
        /// Property for _Name (Name of Employee)
        /// </summary>
        public virtual string Name
        {
            get { return _Name; }
            set { _Name = value; }
        }
    }
}
