/*
 * Holds the shared inputs of a matrix request: start and destination points, route parameters,
 * attribute lists, avoid areas and truck limits. Subclasses supply GetUrl. The truck dimension
 * setters clamp values into fixed ranges. GetMatrixPoints turns the two point lists into indexed
 * query parameters. ProcessResponse returning false lets MatrixCalculationTaskQueue pass the
 * response to its event instead.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using RaldaNo.GMap.Net;
using RaldaNo.HereMap.DataProvider.GeoCoder;
using RaldaNo.HereMap.DataProvider.RouteCalculation;
using RaldaNo.HereMap.DataProvider.Serialization;
using RaldaNo.TDMapCore;

namespace RaldaNo.HereMap.DataProvider.MatrixCalculation
{
    public abstract class BaseMatrixRequest : IMatrixRequest
    {
        /// <summary>
        /// Used by SimpleMatrixPostRequest when no summary attributes are given; it is assigned by
        /// reference, so all such requests share this one list.
        /// </summary>
        protected static readonly List<MatrixRouteSummaryAttributeType> m_DefaultSummaryAttributes = new List<MatrixRouteSummaryAttributeType> { MatrixRouteSummaryAttributeType.TravelTime, MatrixRouteSummaryAttributeType.Distance, MatrixRouteSummaryAttributeType.CostFactor };

        public abstract string GetUrl();
        public RouteParameters RouteParameters { get; set; }

        public List<MatrixRouteSummaryAttributeType> SummaryAttributes { get; set; }

        public List<MatrixRouteAttributeType> MatrixAttributes { get; set; }

        public List<GeoBoundingBoxType> AvoidAreas { get; set; }

        public List<HazardousGoodTypeType> HazardousGoods { get; set; }
        public List<IMapLocation> StartPoints { get; } = new List<IMapLocation>();

        public List<IMapLocation> Destinations { get; } = new List<IMapLocation>();

        public int? SearchRange { get; set; }

        public DateTime? DepartureTime { get; set; }

        public TruckType? TruckType { get; set; }

        public int? TrailersCount { get; set; }

        private int? m_LimitedWeight;
        public int? LimitedWeight
        {
            get => m_LimitedWeight;
            // Null clears the limit; other values are clamped to 0..1000, so -5 stores 0 and 1500
            // stores 1000.
            set => m_LimitedWeight = value == null ? null : Math.Min(Math.Max(value.Value, 0), 1000);
        }

        private int? m_WeightPerAxle;
        public int? WeightPerAxle
        {
            get => m_WeightPerAxle;
            set => m_WeightPerAxle = value == null ? null : Math.Min(Math.Max(value.Value, 0), 1000);
        }

        private int? m_Height;
        public int? Height
        {
            get => m_Height;
            // Clamped to 0..50 like Width, so 60 stores 50.
            set => m_Height = value == null ? null : Math.Min(Math.Max(value.Value, 0), 50);
        }

        private int? m_Width;
        public int? Width
        {
            get => m_Width;
            set => m_Width = value == null ? null : Math.Min(Math.Max(value.Value, 0), 50);
        }

        private int? m_Length;
        public int? Length
        {
            get => m_Length;
            // Clamped to 0..300, so 350 stores 300.
            set => m_Length = value == null ? null : Math.Min(Math.Max(value.Value, 0), 300);
        }

        public TunnelCategoryType? TunnelCategory { get; set; }

        protected void AddBaseParameters(StringBuilder sb)
        {
        }

        /// <summary>
        /// False means the request did not consume the response, so MatrixCalculationTaskQueue
        /// raises OnMatrixCalculationResponse; overrides return true when they handle it.
        /// </summary>
        public virtual bool ProcessResponse(IMatrixResponse response)
        {
            return false;
        }

        protected virtual string GetMatrixPoints()
        {
            // A matrix needs at least one start and one destination, so otherwise no parameters
            // are emitted.
            if (StartPoints.Count == 0 || Destinations.Count == 0)
            {
                return "";
            }

            StringBuilder sb = new StringBuilder();

            // Starts and destinations are numbered separately from zero; two starts and one
            // destination give start0, start1 and destination0.
            var i = 0;
            foreach (var sp in StartPoints)
            {
                // Invariant culture keeps the dot as decimal separator whatever the thread culture
                // is, so the comma only separates latitude from longitude.
                sb.AppendFormat(CultureInfo.InvariantCulture, "&start{0}={1},{2}", i++, sp.Latitude, sp.Longitude);
            }

            i = 0;
            foreach (var d in Destinations)
            {
                sb.AppendFormat(CultureInfo.InvariantCulture, "&destination{0}={1},{2}", i++, d.Latitude, d.Longitude);
            }

            return sb.ToString();
        }

        public object GetObjectData() => new object();
    }
}
