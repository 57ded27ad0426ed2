/*
 * Defines a batched variant of the ImpoStrip generator that adds no behaviour of its own: its
 * constructor passes every argument on to the base constructor and sets that constructor's boolean
 * parameter to false.
 */
using System;
using System.Globalization;
using Ellalix.Cyrorel.Tools.AWI.DTO;
using Ellalix.Cyrorel.Tools.AWI.Entities;
using Microsoft.AspNet.SignalR.Client;
using NLog;
using System.Linq.Expressions;
using FluentJdf.LinqToJdf;

namespace Ellalix.Cyrorel.Tools.AWI.ControlFiles
{
    public class ImpoStripBatchedControlFileGenerator : ImpoStripControlFileGenerator
    {
        public ImpoStripBatchedControlFileGenerator(OrderInfo order, OrderInfoItem item, ProductData product, string controlFilePath, CultureInfo culture, Guid executionID, ControlFileParameters parameters)
            : base(order, item, product, controlFilePath, culture, executionID, false, parameters){ }
    }
}
