using System;
using System.Collections.Generic;

namespace JalviRel.DeviceInterface
{
    /// <summary>
    /// A quantity that a controller drives to a set point, with the values that it reads.
    /// The controller locks the parameter while it updates the values.
    /// </summary>
    public class Parameter
    {
        #region Private Member Vars
        string m_sName;
        string m_sUnits;
        double m_dMinimum;
        double m_dMaximum;
        Dictionary<string, double> m_Values;
        double m_dSetPoint;
        bool m_bIsAtSetPoint;
        #endregion Private Member Vars

        #region Constructor
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="name">name of the parameter</param>
        /// <param name="units">units of the set point and values</param>
        /// <param name="minimum">lowest set point allowed</param>
        /// <param name="maximum">highest set point allowed</param>
        /// <param name="values">the values that the controller reads, by name</param>
        public Parameter(string name, string units, double minimum, double maximum, Dictionary<string, double> values)
        {
            m_sName = name;
            m_sUnits = units;
            m_dMinimum = minimum;
            m_dMaximum = maximum;
            m_Values = values;
        }
        #endregion Constructor

        #region Public Properties
        public string Name
        {
            get
            {
                return m_sName;
            }
        }

        public string Units
        {
            get
            {
                return m_sUnits;
            }
        }

        public double Minimum
        {
            get
            {
                return m_dMinimum;
            }
        }

        public double Maximum
        {
            get
            {
                return m_dMaximum;
            }
        }

        public Dictionary<string, double> Values
        {
            get
            {
                return m_Values;
            }
        }

        /// <summary>
        /// The value the controller drives the parameter to.
        /// A value outside Minimum..Maximum is refused.
        /// </summary>
        public double SetPoint
        {
            get
            {
                return m_dSetPoint;
            }
            set
            {
                if (value < m_dMinimum || value > m_dMaximum)
                {
                    throw new DeviceUserMsgException(string.Format("The {0} set point {1} {2} is outside the range {3} to {4} {2}", m_sName, value, m_sUnits, m_dMinimum, m_dMaximum));
                }
                OnValidatingSetPoint(new ValidatingSetPointEventArgs());
                m_dSetPoint = value;
                m_bIsAtSetPoint = false;
                OnSetPointChanged(EventArgs.Empty);
            }
        }

        /// <summary>
        /// True once the controller has found the parameter stable at its set point
        /// </summary>
        public bool IsAtSetPoint
        {
            get
            {
                return m_bIsAtSetPoint;
            }
        }
        #endregion Public Properties

        #region Public Methods
        /// <summary>
        /// Called by the controller when the set point has been reached
        /// </summary>
        public void SetPointHasNowBeenReached()
        {
            m_bIsAtSetPoint = true;
        }
        #endregion Public Methods

        #region Events
        /// <summary>
        /// Raised before a new set point is taken
        /// </summary>
        public event EventHandler<ValidatingSetPointEventArgs> ValidatingSetPoint;
        protected void OnValidatingSetPoint(ValidatingSetPointEventArgs e)
        {
            if (ValidatingSetPoint != null)
            {
                ValidatingSetPoint(this, e);
            }
        }

        /// <summary>
        /// Raised after a new set point has been taken
        /// </summary>
        public event EventHandler SetPointChanged;
        protected void OnSetPointChanged(EventArgs e)
        {
            if (SetPointChanged != null)
            {
                SetPointChanged(this, e);
            }
        }

        public class ValidatingSetPointEventArgs : EventArgs
        {
        }
        #endregion Events
    }
}
