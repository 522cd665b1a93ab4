/*
 * Marks one sample's lab orders as collected and, once none of its orders are left uncollected,
 * marks the sample itself collected. All of this runs in one client-database transaction. Each
 * test of each container is resolved to an order through a MySQL user variable, updated, and its
 * order id read back in the same batch. The collector from the last container processed is written
 * to the sample row. Database errors become WP2 exception types, and the finally block rolls back
 * whatever was not committed and closes the connection.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Security.Claims;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Dapper.Contrib.Extensions;
using Microsoft.Extensions.Logging;
using MySqlConnector;
using WebPortal.Types;
using xLab.Types;
using Newtonsoft.Json;

using WebPortal.Services;
using System.Security.Policy;
using System.ComponentModel.DataAnnotations;
using xLab.Enums;

namespace WebPortal.Services
{
    public partial class ApiService
    {
        /// <summary>
        /// Update the status of the whole container when all the tests
        /// associated with that container are processed.
        /// This will also set the place KEY to the 'Collected' so that the user is presented the list of containers
        /// waiting for collection
        /// </summary>
        /// <param name="cp_"></param>
        /// <param name="dto_"></param>
        /// <returns></returns>
        public async Task UpdateCollectionStatus(ClaimsPrincipal cp_, UpdateContainer dto_)
        {
            var cts = new CancellationTokenSource();
            // User variables are enabled because the batch assigns and reads @OID; MySqlConnector
            // otherwise treats @OID as a missing command parameter.
            var (clientDb, clientTxn) = await apidb.ClientTransaction(cp_.GetClientId(), cts.Token, options =>
            {
                options.AllowUserVariables = true;
            });
            
            try
            {
                var lAffectedOrders = new List<int>();
                // Starts as the caller's user id and is overwritten by each container in turn. For
                // containers collected by 7 and then 9, the sample gets 9; with no containers, the
                // caller's id stays.
                var lastCollectedBy = cp_.GetUserId();

                foreach (var container in dto_.containers)
                {
                    lastCollectedBy = container.collected_by;

                    foreach (var test in container.tests)
                    {
                        // The SET subquery must match at most one order per sample and test code,
                        // because MySQL raises an error when a scalar subquery returns several
                        // rows.
                        var sql = new StringBuilder(@"
SET @OID = (
    SELECT o.order_id
    FROM `orders` o
    INNER JOIN `sample` s ON s.sid = o.sample_sid
    INNER JOIN `systests` t ON t.ts_id = o.test
    WHERE s.sample_id = @sampleRn AND t.ts_code = @testCode
);

UPDATE `orders` SET
    `status` = 'C',
    `collector_identifier` = @collectedBy,
    `collected_timestamp` = CURRENT_TIMESTAMP
");

                        // This appends to the SET list, so it has to come before the WHERE clause
                        // that is appended next.
                        if (test.auto_receive)
                        {
                            sql.AppendLine(", `received_timestamp` = CURRENT_TIMESTAMP");
                        }
                        
                        sql.AppendLine(@"
WHERE order_id = @OID;
SELECT @OID;
");
                        var orderId = await clientDb.ExecuteScalarAsync<int>(sql.ToString(), new
                        {
                            sampleRn = dto_.sample_rn,
                            testCode = test.test_code,
                            collectedBy = container.collected_by
                            
                        }, clientTxn);
                        
                        lAffectedOrders.Add(orderId);
                    }
                }
                
                // Update sample status if all containers are collected
                
                var updSql = @"
SELECT COUNT(o.`status`)
FROM `orders` o
INNER JOIN `sample` s ON s.sid = o.sample_sid
WHERE s.sample_id = @sampleRn AND o.`status` <> 'C';
";
                // This runs inside the same transaction, so it sees the statuses just written.
                // Orders with a NULL status are not counted, because both COUNT(o.status) and <>
                // 'C' skip NULL.
                var remainingForCollection = await clientDb.ExecuteScalarAsync<int>(updSql, new
                {
                    sampleRn = dto_.sample_rn
                }, clientTxn);
                
                // Zero means every order of the sample, including ones collected in earlier calls,
                // now has status 'C'.
                if (remainingForCollection <= 0)
                {
                    updSql = @"
UPDATE `sample` SET
    `collectedby` = @collectedBy,
    `dtcollected` = CURRENT_TIMESTAMP,
    `status` = 'C'    
WHERE `sample_id` = @sampleRn;
";

                    await clientDb.ExecuteAsync(updSql, new
                    {
                        sampleRn = dto_.sample_rn,
                        collectedBy = lastCollectedBy
                        
                    }, clientTxn);
                }
                
                await clientTxn.CommitAsync(cts.Token);
            }
            catch (MySqlException ex) when (ex.ErrorCode == MySqlErrorCode.DuplicateKeyEntry)
            {
                // A duplicate-key error during the updates is reported as an existing object, with
                // the database message.
                throw new WP2ObjectExistsException(ex.Message);
            }
            catch (Exception ex) when (!(ex is WP2Exception))
            {
                // Exceptions that are already WP2 types pass through unchanged; any other
                // exception is wrapped with its message.
                throw new WP2CollectSampleException(ex.Message);
            }
            finally
            {
                // After a successful commit, Connection is null, so the rollback only runs when an
                // exception stopped the method before CommitAsync.
                if (clientTxn?.Connection != null)        
                    await clientTxn.RollbackAsync();
                
                if (clientDb != null)
                    await clientDb.CloseAsync();
            }
        }


    }
}
