// Stand-in for the LiveCharts chart library (not served by the package registry): the value
// collection and the global X/Y mapper registration that CMM-xCH uses.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using LiveCharts.Configurations;

namespace LiveCharts
{
    /// <summary>
    /// Observable chart points; the chart redraws when it changes.
    /// </summary>
    public class ChartValues<T> : ObservableCollection<T>
    {
    }

    /// <summary>
    /// Holds the mapper registered for each point type.
    /// </summary>
    public static class Charting
    {
        private static readonly Dictionary<Type, object> Mappers = new Dictionary<Type, object>();

        public static void For<T>(CartesianMapper<T> mapper)
        {
            Mappers[typeof(T)] = mapper;
        }

        public static CartesianMapper<T> GetMapper<T>()
        {
            return Mappers.TryGetValue(typeof(T), out var mapper) ? (CartesianMapper<T>)mapper : null;
        }
    }
}

namespace LiveCharts.Configurations
{
    public class CartesianMapper<T>
    {
        public Func<T, double> XFunc { get; private set; }
        public Func<T, double> YFunc { get; private set; }

        public CartesianMapper<T> X(Func<T, double> x)
        {
            XFunc = x;
            return this;
        }

        public CartesianMapper<T> Y(Func<T, double> y)
        {
            YFunc = y;
            return this;
        }
    }

    public static class Mappers
    {
        public static CartesianMapper<T> Xy<T>()
        {
            return new CartesianMapper<T>();
        }
    }
}
