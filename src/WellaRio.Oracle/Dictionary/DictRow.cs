/*
 * Declares a callback that receives a single DictRow per call.
 */
namespace WellaRio.Oracle.Dictionary;

public delegate void DictRowHandler(DictRow row);
