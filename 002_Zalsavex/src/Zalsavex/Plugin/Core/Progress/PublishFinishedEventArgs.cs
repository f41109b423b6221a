/*
 * Immutable event data for the end of a publish: conversion type and status. Unlike the other
 * argument types, it does not derive from EventArgs.
 */
namespace Zalsavex.Plugin.Core.Progress
{
  public class PublishFinishedEventArgs
  {
    public ConversionType ConversionType { get; }

    public ConversionStatus ConversionStatus { get; }

    public PublishFinishedEventArgs(ConversionType conversionType, ConversionStatus conversionStatus)
    {
      this.ConversionType = conversionType;
      this.ConversionStatus = conversionStatus;
    }
  }
}
