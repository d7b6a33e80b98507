namespace Zalbevan
{
    using System.Collections.Generic;

    using Newtonsoft.Json.Linq;

    public abstract class ScarifTelemetryObject
    {
        private readonly bool _isEnabled;

        private readonly Dictionary<string, string> _properties;

        private readonly Dictionary<string, int> _numericProperties;

        private readonly Dictionary<string, JObject> _jobjectProperties;

        private readonly Dictionary<string, double> _metrics;

        protected ScarifTelemetryObject(bool? isEnabled, bool isUnconsentedEvent = false)
        {
            this._isEnabled = isEnabled == true || isUnconsentedEvent;
            if (this._isEnabled)
            {
                this._properties = new Dictionary<string, string>();
                this._numericProperties = new Dictionary<string, int>();
                this._jobjectProperties = new Dictionary<string, JObject>();
                this._metrics = new Dictionary<string, double>();
            }
        }

        public ScarifTelemetryObject AddProperty(string name, string value)
        {
            if (this._properties != null)
            {
                this._properties[name] = value;
            }

            return this;
        }

        public ScarifTelemetryObject AddNumericProperty(string name, int value)
        {
            if (this._numericProperties != null)
            {
                this._numericProperties[name] = value;
            }

            return this;
        }

        public ScarifTelemetryObject AddJObjectProperty(string name, JObject value)
        {
            if (this._jobjectProperties != null)
            {
                this._jobjectProperties[name] = value;
            }

            return this;
        }

        public ScarifTelemetryObject AddMetric(string name, double value)
        {
            if (this._metrics != null)
            {
                this._metrics[name] = value;
            }

            return this;
        }

        public ScarifTelemetryObject Track()
        {
            if (this._isEnabled)
            {
                var properties = this._properties.Count == 0 ? null : this._properties;
                var numericProperties = this._numericProperties.Count == 0 ? null : this._numericProperties;
                var jobjectProperties = this._jobjectProperties.Count == 0 ? null : this._jobjectProperties;
                var metrics = this._metrics.Count == 0 ? null : this._metrics;

                this.TrackObject(properties, numericProperties, jobjectProperties, metrics);
            }

            return this;
        }

        public void Flush()
        {
            if (this._isEnabled)
            {
                ScarifTelemetry.Instance.Flush();
            }
        }

        protected abstract void TrackObject(
            IDictionary<string, string> properties,
            IDictionary<string, int> numericProperties,
            IDictionary<string, JObject> jobjectProperties,
            IDictionary<string, double> metrics);
    }
}
