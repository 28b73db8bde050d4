/*
 * Runs a named operation against an IBClient and returns the result as a JSON string, or null when
 * the operation name is unknown or its payload is missing or unusable. Most read operations send a
 * request through the client, wait a fixed delay, and then serialize whatever the shared static
 * MyModel collections hold at that moment. The Bars operation instead waits for a matching
 * HistoricalDataCompleted event for up to two minutes, and ContractDetails polls
 * MyModel.SymbolDetails for up to one minute. The two order operations submit through the client
 * and return a success object at once.
 */
using LanbeVik.Shared.Contracts;
using LanbeVik.Shared.Model;
using BelraRel.Protocols;
using IBApi;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace BelraRel.Maui.Services
{
    public static class IbBridgeRequestHandler
    {
        /// <summary>
        /// The match on operation is an exact, case-sensitive string comparison. Only Bars,
        /// ContractDetails and the two order operations read payloadJson.
        /// </summary>
        public static async Task<string> ExecuteAsync(IBClient ib, string operation, string payloadJson)
        {
            LogTool.LogMethodEntry();

            switch (operation)
            {
                case "AccountSummary":
                    return await AccountSummaryAsync(ib);
                case "Positions":
                    return await PositionsAsync(ib);
                case "Orders":
                    return await OrdersAsync(ib);
                case "TradeHistory":
                    return await TradeHistoryAsync(ib);
                case "Bars":
                    return await BarsAsync(ib, payloadJson);
                case "ContractDetails":
                    return await ContractDetailsAsync(ib, payloadJson);
                case "PlaceLimitOrder":
                    return await PlaceLimitOrderAsync(ib, payloadJson);
                case "PlaceMarketOrder":
                    return await PlaceMarketOrderAsync(ib, payloadJson);
                default:
                    return null;
            }
        }

        async static Task<string> AccountSummaryAsync(IBClient ib)
        {
            LogTool.LogMethodEntry();

            // The two-second delay is the only wait, so ib.Summary is read afterwards with
            // whatever entries are present by then.
            ib.RequestCashBalanceUsd();
            await Task.Delay(2000);

            // Each Summary key is a three-part tuple holding account, tag and currency, and each
            // key/value pair becomes one row.
            var rows = ib.Summary.Select(kv => new IbBridgeAccountSummaryRowDto
            {
                Account = kv.Key.Item1,
                Tag = kv.Key.Item2,
                Currency = kv.Key.Item3,
                Value = kv.Value
            }).ToList();

            // The rows are wrapped in an object with a Rows property, whereas Positions serializes
            // a bare JSON array.
            var dto = new IbBridgeAccountSummaryWireDto { Rows = rows };
            return JsonConvert.SerializeObject(dto);
        }

        async static Task<string> PositionsAsync(IBClient ib)
        {
            LogTool.LogMethodEntry();

            // The positions are read from MyModel.PositionList after a 2.5-second delay, not from
            // the client.
            ib.RefreshPositionsFromGateway();
            await Task.Delay(2500);

            var rows = MyModel.PositionList.Select(p => new IbBridgePositionRowDto
            {
                Symbol = p.Contract.Symbol ?? "",
                SecType = p.Contract.SecType ?? "",
                Exchange = p.Contract.Exchange,
                Currency = p.Contract.Currency,
                PrimaryExch = p.Contract.PrimaryExch,
                ConId = p.Contract.ConId,
                QtySum = p.QtySum,
                Source = (int)p.Source
            }).ToList();

            return JsonConvert.SerializeObject(rows);
        }

        async static Task<string> OrdersAsync(IBClient ib)
        {
            LogTool.LogMethodEntry();

            ib.RequestOpenOrders();
            await Task.Delay(2500);

            // ToDictionary copies the current key/value pairs into new dictionaries, so the
            // serialized result is a snapshot taken after the delay.
            var orders = MyModel.OrderRecords.ToDictionary(kv => kv.Key, kv => kv.Value);
            var execs = MyModel.ExecutionRecords.ToDictionary(kv => kv.Key, kv => kv.Value);

            // This serializes to an object with two maps, for example
            // {"Orders":{...},"Executions":{...}}.
            var combo = new
            {
                Orders = orders,
                Executions = execs
            };

            return JsonConvert.SerializeObject(combo);
        }

        async static Task<string> TradeHistoryAsync(IBClient ib)
        {
            LogTool.LogMethodEntry();
            // This operation has the longest fixed wait, four seconds, before
            // MyModel.TradeHistories is serialized.
            ib.RequestTwsApiExecutionsOnly();
            await Task.Delay(4000);
            return JsonConvert.SerializeObject(MyModel.TradeHistories);
        }

        async static Task<string> BarsAsync(IBClient ib, string payloadJson)
        {
            LogTool.LogMethodEntry();

            // An empty payload, a null deserialization result or a missing ContractKey yields
            // null. Malformed JSON throws from DeserializeObject.
            if (string.IsNullOrEmpty(payloadJson))
            {
                return null;
            }

            var dto = JsonConvert.DeserializeObject<IbBridgeBarsPayloadDto>(payloadJson);
            if (dto == null || string.IsNullOrEmpty(dto.ContractKey))
            {
                return null;
            }

            // BarSize, DurationNum and DurationUnit are shared MyModel settings. They are saved
            // here and restored in the outer finally, so this request's values do not outlast it,
            // even after a timeout or an exception.
            var oldBs = MyModel.BarSize;
            var oldDn = MyModel.DurationNum;
            var oldDu = MyModel.DurationUnit;
            try
            {
                // If the BarSize or DurationUnit string does not parse as the enum, the current
                // MyModel value is kept. DurationNum is always overwritten.
                if (Enum.TryParse<BarSizeType>(dto.BarSize, out var bs))
                {
                    MyModel.BarSize = bs;
                }

                MyModel.DurationNum = dto.DurationNum;
                if (Enum.TryParse<DurationUnit>(dto.DurationUnit, out var du))
                {
                    MyModel.DurationUnit = du;
                }

                // The contract is built only from the descriptive fields in the payload and
                // carries no ConId.
                var pseudoContract = new Contract
                {
                    Symbol = dto.Symbol,
                    SecType = dto.SecType,
                    Exchange = dto.Exchange,
                    Currency = dto.Currency,
                    PrimaryExch = dto.PrimaryExch
                };

                var baseItem = new BaseListItem { Contract = pseudoContract };

                // RunContinuationsAsynchronously stops the awaiting code from running inline on
                // the thread that raises HistoricalDataCompleted.
                var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

                // Completions for other keys are ignored. The key reported by the event must equal
                // dto.ContractKey exactly, and on a match the handler detaches itself.
                void OnFinished(string completedKey)
                {
                    if (completedKey == dto.ContractKey)
                    {
                        ib.HistoricalDataCompleted -= OnFinished;
                        tcs.TrySetResult(true);
                    }
                }

                // The handler is attached before the request is sent, so a completion that arrives
                // quickly is not missed.
                ib.HistoricalDataCompleted += OnFinished;
                try
                {
                    ib.RequestHistoricalData(baseItem, fromQuoteTable: true);
                    // This waits for either the completion or two minutes. A timeout is not
                    // reported separately, and the code goes on to read the bars either way.
                    await Task.WhenAny(tcs.Task, Task.Delay(TimeSpan.FromMinutes(2)));
                }
                finally
                {
                    // The handler is detached again here to cover the timeout and exception paths.
                    // Removing a handler that is already gone has no effect.
                    ib.HistoricalDataCompleted -= OnFinished;
                }

                // If no bars are stored under the key, an empty list is returned, which serializes
                // as "[]".
                if (!MyModel.SymbolBars.TryGetValue(dto.ContractKey, out var bars))
                {
                    bars = new System.Collections.Generic.List<Bar>();
                }

                return JsonConvert.SerializeObject(bars);
            }
            finally
            {
                MyModel.BarSize = oldBs;
                MyModel.DurationNum = oldDn;
                MyModel.DurationUnit = oldDu;
            }
        }

        async static Task<string> ContractDetailsAsync(IBClient ib, string payloadJson)
        {
            LogTool.LogMethodEntry();

            if (string.IsNullOrEmpty(payloadJson))
            {
                return null;
            }

            var dto = JsonConvert.DeserializeObject<IbBridgeContractDetailsPayloadDto>(payloadJson);
            if (dto == null || string.IsNullOrEmpty(dto.ContractKey))
            {
                return null;
            }

            var pseudoContract = new Contract
            {
                Symbol = dto.Symbol,
                SecType = dto.SecType,
                Exchange = dto.Exchange,
                Currency = dto.Currency,
                PrimaryExch = dto.PrimaryExch
            };

            ib.RequestContractDetails(pseudoContract, true);

            var start = DateTime.UtcNow;
            // The loop polls every 200 ms and returns null once more than one minute has passed
            // without an entry. For example, details that arrive after 1.1 s are found on roughly
            // the sixth check.
            while (!MyModel.SymbolDetails.ContainsKey(dto.ContractKey))
            {
                if (DateTime.UtcNow - start > TimeSpan.FromMinutes(1))
                {
                    return null;
                }

                await Task.Delay(200);
            }

            var details = MyModel.SymbolDetails[dto.ContractKey];
            return JsonConvert.SerializeObject(details);
        }

        /// <summary>
        /// This method is not async and returns completed tasks. Success is reported as soon as
        /// PlaceLimitOrder returns, without waiting for any order status.
        /// </summary>
        static Task<string> PlaceLimitOrderAsync(IBClient ib, string payloadJson)
        {
            LogTool.LogMethodEntry();

            if (string.IsNullOrEmpty(payloadJson))
            {
                return Task.FromResult<string>(null);
            }

            var p = JsonConvert.DeserializeObject<IbBridgePlaceLimitOrderPayloadDto>(payloadJson);
            if (p == null || string.IsNullOrEmpty(p.Symbol))
            {
                return Task.FromResult<string>(null);
            }

            var pseudoContract = new Contract
            {
                Symbol = p.Symbol,
                SecType = p.SecType,
                Exchange = p.Exchange,
                Currency = p.Currency,
                PrimaryExch = p.PrimaryExch
            };
            var baseItem = new BaseListItem { Contract = pseudoContract };
            ib.PlaceLimitOrder(baseItem, p.Quantity, p.LimitPrice, p.Action, p.OrderType);
            return Task.FromResult(JsonConvert.SerializeObject(new
            {
                Success = true
            }));
        }

        static Task<string> PlaceMarketOrderAsync(IBClient ib, string payloadJson)
        {
            LogTool.LogMethodEntry();

            if (string.IsNullOrEmpty(payloadJson))
            {
                return Task.FromResult<string>(null);
            }

            var p = JsonConvert.DeserializeObject<IbBridgePlaceMarketOrderPayloadDto>(payloadJson);
            if (p == null || string.IsNullOrEmpty(p.Symbol))
            {
                return Task.FromResult<string>(null);
            }

            // Only the symbol string, quantity and action are passed, unlike the limit path, which
            // builds a Contract and a BaseListItem.
            ib.PlaceMarketOrder(p.Symbol, p.Quantity, p.Action);
            return Task.FromResult(JsonConvert.SerializeObject(new
            {
                Success = true
            }));
        }
    }
}
