namespace AutoMapPins.Data.Config
{
    // One pins.yaml entry, keyed by prefab name in the registry.
    public class Pin
    {
        public string Name { get; set; }
        public string Icon { get; set; }
        public bool? IsActive { get; set; }
        public bool? IsPermanent { get; set; }
        public int? SkillRequire { get; set; }
    }
}
