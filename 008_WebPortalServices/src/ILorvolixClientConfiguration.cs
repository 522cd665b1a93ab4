/*
 * Declares the read-only base Uri that LORVOLIX client implementations supply.
 */
using System;

namespace WebPortal.Services
{
    public interface ILorvolixClientConfiguration
    {
        Uri BaseAddress { get; }
    }
}
