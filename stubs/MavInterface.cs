// Stand-in for the gdGCS host's MAVLink vehicle link: a plain simulated vehicle, made with its own parameters
// (name -> value) and driven by whoever runs it through CurrentState and SetParam.
using System;
using System.Collections.Generic;

namespace gdGCS.GDMavlink
{
    public class MAVLinkParam
    {
        public string Name { get; set; }
        public double Value { get; set; }

        public double GetValue()
        {
            return Value;
        }
    }

    public class MAVLinkParamList : List<MAVLinkParam>
    {
        public MAVLinkParam this[string name]
        {
            get { return Find(p => p.Name == name); }
        }
    }

    public class VehicleState
    {
        public float VehicleBateryVoltage { get; set; }
        public float VehicleBatteryCurrent { get; set; }
        public int VehicleBatteryConsumed { get; set; }
    }

    public class MavInterface
    {
        private readonly Dictionary<string, double> vehicleParams;

        public MavInterface(Dictionary<string, double> vehicleParams)
        {
            this.vehicleParams = vehicleParams;
        }

        public VehicleState CurrentState { get; } = new VehicleState();
        public MAVLinkParamList ParamList { get; } = new MAVLinkParamList();
        public bool IsConnected { get; internal set; }
        public event EventHandler<MAVLinkParam> OnParameterReceived;
        public event EventHandler<MAVLinkParam> OnParameterSet;

        public void GetParamList()
        {
            foreach (string name in vehicleParams.Keys)
            {
                GetParam(name, 0, 1500);
            }
        }

        // Asks the vehicle for one parameter; a parameter the vehicle doesn't have gets no answer.
        public void GetParam(string name, int index, int timeoutMs)
        {
            double value;
            if (vehicleParams.TryGetValue(name, out value))
            {
                OnParameterReceived?.Invoke(this, Store(name, value));
            }
        }

        // A parameter set from the station.
        public void SetParam(string name, double value)
        {
            vehicleParams[name] = value;
            OnParameterSet?.Invoke(this, Store(name, value));
        }

        private MAVLinkParam Store(string name, double value)
        {
            MAVLinkParam param = ParamList[name];
            if (param == null)
            {
                param = new MAVLinkParam { Name = name };
                ParamList.Add(param);
            }
            param.Value = value;
            return param;
        }
    }
}
