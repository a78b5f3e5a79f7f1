global using LicenseDescriptor = TagPair;
global using LicenseReader = LicenseStatusProvider;
