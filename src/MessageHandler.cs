/*
 * Handler signatures: a message handler, and a request handler with an out response.
 */
using Zalbevan.Service;

internal delegate bool MessageHandler(ZalbevanMessageBase message);

internal delegate bool RequestHandler(ZalbevanMessageRequest request, out ZalbevanMessageResponse response);
