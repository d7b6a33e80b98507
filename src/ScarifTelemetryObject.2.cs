namespace Zalbevan
{
    using Newtonsoft.Json.Linq;
    using System.Collections.Generic;

    public abstract class ScarifTelemetryObject
    {
        private readonly bool enabled;
        private readonly Dictionary<string, string> properties;
        private readonly Dictionary<string, int> numericProperties;
        private readonly Dictionary<string, JObject> jobjectProperties;
        private readonly Dictionary<string, double> metrics;

        protected abstract void TrackObject(
            IDictionary<string, string> properties,
            IDictionary<string, int> numericProperties,
            IDictionary<string, JObject> jobjectProperties,
            IDictionary<string, double> metrics);

        protected ScarifTelemetryObject(bool? isEnabled, bool isUnconsentedEvent = false)
        {
            this.enabled = isEnabled.GetValueOrDefault() || isUnconsentedEvent;

            if (this.enabled == true)
            {
                this.properties = new Dictionary<string, string>();
                this.numericProperties = new Dictionary<string, int>();
                this.jobjectProperties = new Dictionary<string, JObject>();
                this.metrics = new Dictionary<string, double>();
            }
        }

        public ScarifTelemetryObject AddProperty(string name, string value)
        {
            if (this.properties != null)
            {
                this.properties[name] = value;
            }

            return this;
        }

        public ScarifTelemetryObject AddNumericProperty(string name, int value)
        {
            if (this.numericProperties != null)
            {
                this.numericProperties[name] = value;
            }

            return this;
        }

        public ScarifTelemetryObject AddJObjectProperty(string name, JObject value)
        {
            if (this.jobjectProperties != null)
            {
                this.jobjectProperties[name] = value;
            }

            return this;
        }

        public ScarifTelemetryObject AddMetric(string name, double value)
        {
            if (this.metrics != null)
            {
                this.metrics[name] = value;
            }

            return this;
        }

        public ScarifTelemetryObject Track()
        {
            if (this.enabled == true)
            {
                var properties = this.properties.Count == 0 ? null : this.properties;
                var numericProperties = this.numericProperties.Count == 0 ? null : this.numericProperties;
                var jobjectProperties = this.jobjectProperties.Count == 0 ? null : this.jobjectProperties;
                var metrics = this.metrics.Count == 0 ? null : this.metrics;

                this.TrackObject(properties, numericProperties, jobjectProperties, metrics);
            }

            return this;
        }

        public void Flush()
        {
            if (this.enabled == true)
            {
                ScarifTelemetry.Instance.Flush();
            }
        }
    }
}
