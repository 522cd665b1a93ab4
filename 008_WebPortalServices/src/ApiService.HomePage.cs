/*
 * Lists every home page row of a client database, opening and then disposing a connection for the
 * single call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Dapper.Contrib.Extensions;
using Microsoft.Extensions.Logging;
using MySqlConnector;
using WebPortal.Types;
using xLab.Types;

namespace WebPortal.Services
{
    public partial class ApiService
    {
        public async Task<List<HomePageEntity>> GetHomePages(string clientId_)
        {
            var clientDb = apidb.Client(clientId_);
            try
            {
                // Dapper.Contrib's GetAllAsync reads every row of the table mapped to
                // HomePageEntity, with no filter or paging.
                return (await clientDb.GetAllAsync<HomePageEntity>()).ToList();
            }
            finally
            {
                if (clientDb != null)
                    clientDb.Dispose();
            }
        }

    }
}
