// Stands in for the ChipDNA ClientLib's parameter types (Parameter, ParameterSet, Response, EventParameters),
// its exceptions and enums. Key/value lists as the callers use them; written from their calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zaltavex.ChipDna
{
    public class Parameter
    {
        public Parameter(string key, string value)
        {
            Key = key;
            Value = value;
        }

        public string Key { get; }
        public string Value { get; }

        public override string ToString() => $"{Key}, {Value}";
    }

    /// <summary>An ordered list of key/value parameters, sent with a request or received from the server.</summary>
    public class ParameterSet
    {
        private readonly List<Parameter> parameters = new List<Parameter>();

        public ParameterSet()
        {
        }

        public ParameterSet(string key, string value)
        {
            Add(key, value);
        }

        internal ParameterSet(IEnumerable<Parameter> parameters)
        {
            if (parameters != null)
                this.parameters.AddRange(parameters);
        }

        public void Add(string key, string value) => parameters.Add(new Parameter(key, value));

        public void Add(string key, int value) => Add(key, value.ToString());

        public void Add(ParameterSet parameterSet)
        {
            if (parameterSet != null)
                parameters.AddRange(parameterSet.parameters);
        }

        public bool ContainsKey(string key) => parameters.Any(p => p.Key == key);

        public bool GetValue(string key, out string value)
        {
            value = parameters.FirstOrDefault(p => p.Key == key)?.Value;
            return ContainsKey(key);
        }

        public List<Parameter> ToList() => new List<Parameter>(parameters);

        public override string ToString() => string.Concat(parameters.Select(p => $"[{p}]"));
    }

    /// <summary>The ChipDNA Server's answer to a request.</summary>
    public class Response : ParameterSet
    {
        internal Response(IEnumerable<Parameter> parameters) : base(parameters)
        {
        }
    }

    /// <summary>The parameters of an event the ChipDNA Server pushes.</summary>
    public class EventParameters : ParameterSet
    {
        internal EventParameters(IEnumerable<Parameter> parameters) : base(parameters)
        {
        }
    }

    public class ClientException : Exception
    {
        public ClientException(string message, Exception innerException = null) : base(message, innerException)
        {
        }
    }

    public class ClientHelperErrorEventArgs : EventArgs
    {
        public ClientHelperErrorEventArgs(Exception raisedException)
        {
            RaisedException = raisedException;
        }

        public Exception RaisedException { get; }
    }

    public enum RequestQueueTypes
    {
        Pending,
        Failed,
        PendingAndFailed
    }
}

namespace Zaltavex.ChipDna.ClientLib
{
    // Imported by SYSANO (003); none of its types are used there.
    internal static class NamespaceMarker
    {
    }
}
