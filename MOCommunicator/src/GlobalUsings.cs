// RetryHelper names the execution controller as PstToO365.ExecutionController.
global using PstToO365 = LocalOprations.PstToO365;
